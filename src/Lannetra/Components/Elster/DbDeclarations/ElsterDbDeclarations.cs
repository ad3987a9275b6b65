/*
 * Holds the enums through which the host, the adaptor and the data server name errors, parameters,
 * tax kinds, case states and actions, and it also gives the path of the installation data. An
 * alias compares equal to the member it is set to, and Enum.Parse accepts any of the names. A
 * switch may use only one name per number, because two case labels with the same value do not
 * compile. ToString on an aliased value returns one of its names, and which one is not defined.
 */
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.Elster.DbDeclarations
{
    /// <summary>
    /// Enums and settings shared by the ELSTER database (data server) and its callers. The parts
    /// name the same value in several spellings; those names share a value. Status names reach
    /// the host through ToString, so StatusIDs has one name per value.
    /// </summary>
    public static class ElsterDbDeclarations
    {
        /// <summary>
        /// Folder of the ELSTER installation data; it holds the database templates.
        /// </summary>
        public static string ElsterDataPath
        {
            get { return Options.ElsterDataDir; }
        }

        /// <summary>
        /// The numbers travel as int: Initialize passes (int)AccessDatabase, which is 13, to
        /// ElsterException, so changing a number changes what callers receive. Success is 0 under
        /// seven names.
        /// </summary>
        public enum ErrorCode
        {
            Success = 0,
            Ok = Success,
            NoError = Success,
            ERR_NO_ERROR = Success,
            eucOk = Success,
            NULL = Success,
            ErrorNo = Success,
            Unknown = 1,
            InvalidData = Unknown,
            GeneralElsterError = 2,
            eucGuiDiffer = 3,
            XMLView = 4,
            RequiredApplicationInstallationsMissing = 5,
            VcRedistNotInstalled = RequiredApplicationInstallationsMissing,
            NotPermittedByCertificateEngel = 6,
            CertificateEngel = NotPermittedByCertificateEngel,
            EricDataProtectionNoteNotRead = 7,
            EricDataProtectionNoteWasNotRead = EricDataProtectionNoteNotRead,
            TaxCaseHasCriticalSendError = 8,
            TaxCaseHasNonCriticalSendError = 9,
            UsingTestmerkerWithNoTestmarker = 10,
            TaxFileAlreadyExists = 11,
            SendCaseMetaDataExistsInDb = 12,
            AccessDatabase = 13,
            LockFailed = 14,
            UnlockFailed = 15,
            DataNeedsUpdateOrLicenseInvalidOrConfigDoesNotExist = 16,
            ErrInvalidTaxdata = 17,
            ErrUnknownProgram = 18,
            ErrHinweis = 19,
            ErrUstVa = 20,
            ErrTooEarlyTimeRange = 21,
            ErrTooLateTimeRange = 22,
            ErrInvalidTimeRange = 23,
            ErrIllegalTimeRange = 24,
            ErrUnknownTimeRange = 25
        }

        /// <summary>
        /// MagpieDataServer.SetParam accepts only 1 and 2; GetParam treats every value other than
        /// AppId as the data path.
        /// </summary>
        public enum ParamIdentifier
        {
            AppId = 1,
            PI_APPLICATIONID = AppId,
            PARAM_ApplicationID = AppId,
            ParamId = AppId,
            DataPath = 2,
            PI_DATAPATH = DataPath,
            PARAM_DataPath = DataPath,
            ParamDataPath = DataPath,
            DataDirectory = DataPath
        }

        public enum StatusIDs
        {
            UNDEFINED = 0,
            CREATED = 1,
            RECOVERED = 2,
            SENT = 3,
            SENT_AND_ACCEPTED = 4,
            SENT_AND_NOT_ACCEPTED = 5,
            SENT_WITH_RESTRICTIONS = 6,
            SENT_AND_ACCEPTED_WITH_COPY = 7,
            SENT_AND_ACCEPTED_WITH_COPY_WITH_RESTRICTIONS = 8,
            Ready = 9,
            Delayed = 10,
            Cancelled = 11,
            Successful = 12,
            Error = 13,
            TargetSvcNotAvailable = 14,
            TargetSvcBusy = 15,
            TargetSvcError = 16,
            Wfe = 17,
            WaitingForProtocol = 18,
            Rejected = 19,
            PartiallyAccepted = 20,
            ConfirmError = 21
        }

        /// <summary>
        /// Numbers 21 to 23 are unused, so Enum.IsDefined is false for them, although a cast still
        /// produces such a value. The number 12 has nine names.
        /// </summary>
        public enum TaxType
        {
            Undefined = 0,
            UNDEFINED = Undefined,
            Unknown = Undefined,
            None = Undefined,
            Ustva = 1,
            USTVA = Ustva,
            VatAdvance = Ustva,
            Lsta = 2,
            LstA = Lsta,
            LSTA = Lsta,
            Lstb = 3,
            LstB = Lstb,
            LSTB = Lstb,
            LOHNST = Lstb,
            LohnSt = Lstb,
            TaxTypeLstb = Lstb,
            Wage = Lstb,
            Ustdv = 4,
            UstDv = Ustdv,
            USTDV = Ustdv,
            Dauerfrist = Ustdv,
            Este = 5,
            ESTE = Este,
            Est = Este,
            Zm = 6,
            ZM = Zm,
            Salespitched = Zm,
            Ebilanz = 7,
            EBilanz = Ebilanz,
            EBILANZ = Ebilanz,
            Ebalance = Ebilanz,
            Eb = Ebilanz,
            Eueronline = 8,
            EUeR = Eueronline,
            EUER = Eueronline,
            Eur = Eueronline,
            ElstamAn = 9,
            ELSTAMAN = ElstamAn,
            ElStAM_An = ElstamAn,
            Elstam = ElstamAn,
            ElstamAb = 10,
            ELSTAMAB = ElstamAb,
            ElStAM_Ab = ElstamAb,
            ElstamCancel = ElstamAb,
            ElstamUm = 11,
            ELSTAMUM = ElstamUm,
            ElStAM_Um = ElstamUm,
            ElstamSwitch = ElstamUm,
            ElstamAenListAbh = 12,
            ELSTAMAENLISTABH = ElstamAenListAbh,
            ElstamAenAbh = ElstamAenListAbh,
            EstamAenListAbh = ElstamAenListAbh,
            ElstamAl = ElstamAenListAbh,
            ElstamMessage = ElstamAenListAbh,
            ElstamModificationList = ElstamAenListAbh,
            ElsterAntwort = ElstamAenListAbh,
            Uste = 13,
            USTE = Uste,
            Ust = Uste,
            VatReturn = Uste,
            Ustvj = 14,
            Kst = 15,
            Koerst = Kst,
            Corporate = Kst,
            Gewst = 16,
            Trading = Gewst,
            KapESt = 17,
            CapitalYieldTax = KapESt,
            EStAnlageVorsorgeaufwand = 18,
            EALValuation = 19,
            Other = 20,
            /// <summary>
            /// These follow Other (20) in the list but reuse 10, 11 and 12 rather than continuing
            /// the numbering.
            /// </summary>
            Ela = ElstamAb,
            ElstaOrder = ElstamUm,
            ElstaOrderElsamConf = ElstamAenListAbh,
            /// <summary>
            /// The numbering resumes here at 24.
            /// </summary>
            TemporaryCertificat = 24,
            Lzs = 25,
            LzstPruefung = 26,
            SvMeldung = 27,
            StKonto = 28,
            EstamAenAbhAlt = 29,
            EstamAenVerhMinder = 30,
            EstamAenBetriebsstaetten = 31
        }

        /// <summary>
        /// MagpieDataServer.GetData serves 2, 3, 4, 5, 7, 9 and 10, and SetData handles 1, 6 and 8,
        /// so the action named GetTaxCase (alias Create) stores a case. Any other action is
        /// answered with an error message.
        /// </summary>
        public enum DataProviderActionType
        {
            GetTaxCase = 1,
            Create = GetTaxCase,
            PROVIDE_TAXDATA = 2,
            GetMaster = 3,
            GetProtokollXml = 4,
            GetConfiguration = 5,
            PROVIDE_CONFIG = GetConfiguration,
            SaveConfiguration = 6,
            SAVE_CONFIG = SaveConfiguration,
            BASE_DATA = 7,
            ElsterBaseConfiguration = BASE_DATA,
            SET_BASE_DATA = 8,
            GetSendCasesInformation = 9,
            GetAllDeliverer = 10
        }

        /// <summary>
        /// Unknown is 0, which is the value of an unset field of this type.
        /// </summary>
        public enum ElsterNamespaceVersion
        {
            Unknown = 0,
            V0_1 = 1,
            V01 = V0_1,
            First = V0_1,
            V11 = 2,
            Second = V11
        }

        /// <summary>
        /// Numbered from 0, so default(PrintActionType) is Display.
        /// </summary>
        public enum PrintActionType
        {
            Display = 0,
            Displayable = 1,
            SaveOnly = 2,
            Send = 3,
            Cancel = 4,
            Info = 5,
            PrintWithoutLieferant = 6,
            PrintPreviewReal = 7,
            EBrief = 8
        }
    }
}
