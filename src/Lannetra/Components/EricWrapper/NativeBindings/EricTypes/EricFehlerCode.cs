namespace Lannetra.Components.EricWrapper.NativeBindings.EricTypes
{
    /// <summary>
    /// Return codes of the ERiC library, with ERiC's numbers. Success and Ok are the same code.
    /// The names the wrapper uses stand for: Ok_KeineAntworten a failed plausibility check,
    /// Ok_SendeErrorCustomerMessage an error in the transfer header and Ok_SendeReportMessage an
    /// error in a NutzdatenHeader, both reported by the server; Validation a failed schema check.
    /// </summary>
    public enum EricFehlerCode
    {
        Success = 0,
        Ok = Success,
        ERIC_GLOBAL_UNKNOWN = 610001001,
        Ok_KeineAntworten = 610001002,
        ERIC_GLOBAL_FEHLERMELDUNG_NICHT_VORHANDEN = 610001007,
        ERIC_GLOBAL_KEINE_DATEN_VORHANDEN = 610001008,
        ERIC_GLOBAL_LANDESNUMMER_UNBEKANNT = 610001037,
        ERIC_GLOBAL_BUFANR_UNBEKANNT = 610001038,
        ERIC_GLOBAL_VERSCHLUESSELUNGS_PARAMETER_NICHT_ANGEGEBEN = 610001206,
        ERIC_GLOBAL_UNGUELTIGER_PARAMETER = 610001222,
        ERIC_GLOBAL_NULL_PARAMETER = 610001526,
        ERIC_GLOBAL_EINSTELLUNG_NAME_UNGUELTIG = 610001860,
        Ok_SendeErrorCustomerMessage = 610101210,
        ERIC_TRANSFER_ERR_CONNECTSERVER = 610101278,
        Ok_SendeReportMessage = 610101292,
        ERIC_CRYPT_E_INVALID_HANDLE = 610201101,
        Worn_NoCertificatePath = 610201105,
        ERIC_CRYPT_E_PIN_WRONG = 610201106,
        ERIC_CRYPT_E_P12_READ = 610201111,
        ERIC_CRYPT_E_DECRYPT = 610201125,
        Info_CertInfoNotAvailable = 610201126,
        ERIC_ZERTIFIKATE_INKOMPATIBEL = 610201204,
        ERIC_ZERTIFIKAT_PIN_GEMISCHT = 610201207,
        Ok_CertificateNotValid = 610201213,
        ERIC_IO_PARSE_FEHLER = 610301006,
        Validation = 610301200,
        ERIC_IO_DATENTEILNOTFOUND = 610301252,
        ERIC_PRINT_UNGUELTIGER_DATEI_PFAD = 610501004,
    }
}
