/*
 * Declares the calls into the ERiC native library under their German names. Each call returns an
 * EricFehlerCode, which EricHoleFehlerText turns into text. Out parameters return new values,
 * while ref parameters carry a value in and may come back changed.
 */
using System;
using Lannetra.Components.EricWrapper.NativeBindings.EricTypes;

namespace Lannetra.Components.EricWrapper.NativeBindings
{
    /// <summary>
    /// The functions of the ERiC library that the wrapper calls. Every function returns an ERiC
    /// code; results come back in out/ref parameters as XML or text.
    /// </summary>
    public interface IEricNativeBindings : IDisposable
    {
        EricFehlerCode EricInitialisiere(string pluginPfad, string logPfad);

        EricFehlerCode EricBeende();

        EricFehlerCode EricEinstellungSetzen(string name, string wert);

        EricFehlerCode EricEinstellungLesen(string name, out string wert);

        EricFehlerCode EricEinstellungAlleZuruecksetzen();

        EricFehlerCode EricCreateTh(string xml, string verfahren, string datenart, string vorgang, string testmerker,
            string herstellerId, string datenLieferant, string versionClient, string publicKey, out string ergebnis);

        /// <summary>
        /// Both result strings are ref parameters: the caller passes a value in and reads the
        /// filled result back. The EricBearbeiteVorgang XML types describe the rule check errors
        /// such a result can hold.
        /// </summary>
        EricFehlerCode EricBearbeiteVorgang(string datenpuffer, string datenartVersion, EricBearbeitung bearbeitungsFlags,
            EricDruckParameter druckParameter, EricVerschluesselungsParameter cryptoParameter,
            EricTransferParameter transferParameter, ref string rueckgabe, ref string serverantwort);

        EricFehlerCode EricCheckXml(string xml, string datenartVersion, out string fehlertext);

        /// <summary>
        /// One server answer yields four outputs at once: the transfer ticket, returncodeTh,
        /// fehlertextTh and ndhFehlerXml.
        /// </summary>
        EricFehlerCode EricGetErrorMessagesFromXmlAnswer(string serverantwort, out string transferticket,
            out string returncodeTh, out string fehlertextTh, out string ndhFehlerXml);

        EricFehlerCode EricHoleFehlerText(EricFehlerCode fehlerkode, out string fehlertext);

        /// <summary>
        /// Returns the handle through an out IntPtr along with pinSupport, and
        /// EricCloseHandleToCertificate takes that handle back.
        /// </summary>
        EricFehlerCode EricGetHandleToCertificate(out IntPtr zertifikatHandle, out uint pinSupport, string pfadZertifikat);

        EricFehlerCode EricCloseHandleToCertificate(IntPtr zertifikatHandle);

        EricFehlerCode EricPruefeZertifikatPin(string pfad, string pin, uint keyType);

        EricFehlerCode EricGetPublicKey(EricVerschluesselungsParameter cryptoParameter, ref string publicKey);

        EricFehlerCode EricHoleZertifikatEigenschaften(EricVerschluesselungsParameter cryptoParameter, ref string eigenschaften);

        EricFehlerCode EricDekodiereDaten(EricVerschluesselungsParameter cryptoParameter, string kodierteDaten, out string dekodierteDaten);

        /// <summary>
        /// Unregistering takes the callback again, so the caller must keep the same delegate
        /// instance it registered.
        /// </summary>
        EricFehlerCode EricRegisterGlobalenFortschrittCallback(EricProgressCallback callback, object benutzerdaten);

        EricFehlerCode EricUnregisterGlobalenFortschrittCallback(EricProgressCallback callback);

        EricFehlerCode EricEntladePlugins();

        EricFehlerCode EricVersion(out string versionXml);

        EricFehlerCode EricHoleFinanzamtsdaten(string bufaNr, out string finanzamtsdatenXml);

        EricFehlerCode EricHoleFinanzaemter(string finanzamtLandNummer, out string finanzaemterXml);
    }
}
