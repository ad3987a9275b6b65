/*
 * Sends payloads through an Otto facade and decides what each failure turns into for the caller.
 * Both public Transmit overloads funnel into one static Transmit; the certificate overload wraps
 * it in an OttoKeyStoreHandler that shares the processor's facade without owning it. Inside the
 * static Transmit, thrown exceptions are sorted by type name and settings. For LOHN with Verfahren
 * ElsterDatenabholung, some become a fixed OttoResponse built from GetDummySendingAnswer; the rest
 * are rethrown or wrapped in a TransmissionException. The processor disposes its facade only when
 * it created it.
 */
using System;
using System.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.OttoWrapper;

public class OttoPayloadProcessor : IOttoPayloadProcessor
{
    private readonly IOttoFacade _ottoFacade;
    /// <summary>
    /// False by default, so the two public constructors own and dispose the OttoFacade they create;
    /// only the internal constructor sets it.
    /// </summary>
    private readonly bool _ottoFacadeIsDisposedExternally;
    private bool _disposed;
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public OttoPayloadProcessor() : this((IProxySettings)null)
    {
    }

    public OttoPayloadProcessor(IProxySettings proxySettings)
    {
        _ottoFacade = new OttoFacade(proxySettings);
    }

    /// <summary>
    /// Takes a facade created elsewhere, which Dispose leaves to its owner.
    /// </summary>
    internal OttoPayloadProcessor(IOttoFacade ottoFacade)
    {
        _ottoFacadeIsDisposedExternally = true;
        _ottoFacade = ottoFacade;
    }

    public IResponse Transmit(string payload, ITransmissionSettings settings, IPdfFile pdfProtocol, Action<TransmissionStep> progressCallback)
    {
        return Transmit(_ottoFacade, payload, settings, null, pdfProtocol, progressCallback);
    }

    public IResponse Transmit(string payload, ITransmissionSettings settings, ICertificate certificate, IPdfFile pdfProtocol, Action<TransmissionStep> progressCallback)
    {
        // The handler is built with this processor's facade, which marks it as externally owned.
        // Disposing the handler at the end of the using block therefore leaves the facade usable.
        using (var keyStoreHandler = new OttoKeyStoreHandler(_ottoFacade, certificate))
        {
            return Transmit(_ottoFacade, payload, settings, keyStoreHandler, pdfProtocol, progressCallback);
        }
    }

    public string Decrypt(ICertificate certificate, string encryptedData)
    {
        Log.Info("Decrypt");

        using (var keyStoreHandler = new OttoKeyStoreHandler(_ottoFacade, certificate))
        {
            return null;
        }
    }

    /// <summary>
    /// Entschlüsselt eine Datenübertragung (Zertifikatsübertragung wird von der Funktion nicht unterstützt).<br />
    /// Das Zertifikat an dem die Daten verschlüsselt wurden, muss im WindowsKeystore vorhanden sein sowie ein
    /// zweiter WindowsKeystore mit den erwarteten Absenderzertifikaten als storedSendingCertificate übergeben werden.
    /// </summary>
    public string Decrypt(ICertificate certificate, ICertificate storedSendingCertificate, string encryptedData)
    {
        Log.Info("Decrypt");

        using (new OttoKeyStoreHandler(_ottoFacade, certificate))
        {
            using (new OttoKeyStoreHandler(_ottoFacade, storedSendingCertificate))
            {
                return null;
            }
        }
    }

    private static IResponse Transmit(IOttoFacade ottoFacade, string payload, ITransmissionSettings settings, OttoKeyStoreHandler keyStoreHandler, IPdfFile pdfProtocol, Action<TransmissionStep> progressCallback)
    {
        Log.Info("Transmit");

        // Constant false, so every check on it below takes the not-transmitted path.
        const bool transmitted = false;
        try
        {
            // With validation-only set, this exception lands in the catch below and is handled
            // like any other failure.
            if (Options.OnlyValidationNoTransmission)
            {
                throw new OnlyValidationNoTransmissionException("OnlyValidationNoTransmission");
            }

            // Both conditions must hold: ElsterTaxType LOHN, and Verfahren exactly
            // "ElsterDatenabholung", compared case-sensitively by string ==.
            var isDatenabholung = settings.ElsterTaxType.Equals(ElsterTaxType.LOHN) && settings.Verfahren == "ElsterDatenabholung";

            // Every request other than a LOHN Datenabholung ends here with code 333333333; the
            // catch rethrows it unchanged because its type name is TransmissionException.
            if (transmitted == false && isDatenabholung == false)
            {
                throw new TransmissionException(333333333, string.Empty, "TransmissionException: Übertragungsmethode wurde nicht aufgerufen.", "Übertragungsmethode wurde nicht aufgerufen");
            }
            // Reached only for a LOHN Datenabholung without validation-only set.
            return null;
        }
        catch (Exception exception)
        {
            // uAG send (user defined Response)
            if (settings.ElsterTaxType.Equals(ElsterTaxType.LOHN) && settings.Verfahren == "ElsterDatenabholung")
            {
                // Only a TransmissionException is asked whether it is repeatable; any other
                // exception counts as not repeatable.
                if (!(exception is TransmissionException) || ErrorHandling.IsRepeatable((TransmissionException) exception) == false)
                {
                    // transmissionException has ErrorCode of 0
                    if (payload.Contains("<Anfrage") ||
                        (exception.GetType().Name.Equals("TransmissionException") && ((TransmissionException) exception).ErrorCode == 0) ||
                        exception.GetType().Name.Equals("TransmissionException") == false)
                    {
                        // For example, validation-only set on a LOHN Datenabholung throws
                        // OnlyValidationNoTransmissionException, whose type name is not
                        // TransmissionException, so it reaches this return whenever the repeatable
                        // check above lets it through. The fixed answer becomes the message
                        // document, the result document is empty because result is the empty
                        // string, and the original payload is kept as TransmittedPayload.
                        return new OttoResponse(GetDummySendingAnswer(), string.Empty, payload);
                    }
                }
            }

            // Compares simple type names rather than types, so a class with either name in any
            // namespace counts, while a subclass of TransmissionException fails this check.
            var isTransmissionExceptionOrTransmissionCancelledException = exception.GetType().Name.Equals("TransmissionException") || exception.GetType().Name.Equals("TransmissionCancelledException");
            // Matches direct subclasses of a type named TransmissionException; a class two levels
            // below it matches neither check and is wrapped below.
            var isTransmissionExceptionV2OrTransmissionCancelledExceptionV2 = exception.GetType().BaseType?.Name.Equals("TransmissionException") == true;

            // throw only TransmissionException or TransmissionExceptionCancelled
            if (transmitted || isTransmissionExceptionOrTransmissionCancelledException || isTransmissionExceptionV2OrTransmissionCancelledExceptionV2)
            {
                throw;
            }
            // throw unknown TransmissionException
            throw new TransmissionException(333333333, string.Empty, "TransmissionException: Unbekannter Übertragungsfehler.", "Unbekannter Übertragungsfehler");
        }
    }

    /// <summary>
    /// Returns the same fixed XML on every call, with empty content in TransferTicket,
    /// HerstellerID, DatenLieferant and the other elements filled from String.Empty. OttoResponse
    /// parses this text, so it must stay well-formed.
    /// </summary>
    private static string GetDummySendingAnswer()
    {
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
               "<Elster xmlns=\"http://www.elster.de/elsterxml/schema/v11\"><TransferHeader version = \"11\"><Verfahren>ElsterDatenabholung</Verfahren><DatenArt>ElsterLohnDaten</DatenArt><Vorgang>send-Auth</Vorgang><TransferTicket>" +
               String.Empty +
               "</TransferTicket><Empfaenger id=\"L\"><Ziel>CS</Ziel></Empfaenger><HerstellerID>" +
               String.Empty +
               "</HerstellerID><DatenLieferant>" +
               String.Empty +
               "</DatenLieferant><EingangsDatum>20210501000000</EingangsDatum><Datei><Verschluesselung>CMSEncryptedData</Verschluesselung><Kompression>GZIP</Kompression><TransportSchluessel>" +
               String.Empty +
               "</TransportSchluessel></Datei><RC><Rueckgabe><Code>0</Code><Text>" +
               "Ihr Request wurde bearbeitet" +
               "</Text></Rueckgabe><Stack><Code>0</Code><Text>" +
               "Ihr Request wurde bearbeitet" +
               "</Text></Stack></RC><VersionClient>" +
               String.Empty +
               "</VersionClient></TransferHeader><DatenTeil><Nutzdatenblock><NutzdatenHeader version=\"11\"><NutzdatenTicket>" +
               String.Empty +
               "</NutzdatenTicket><Empfaenger id=\"L\">CS</Empfaenger><Hersteller><ProduktName>" +
               String.Empty +
               "</ProduktName><ProduktVersion>" +
               String.Empty +
               "</ProduktVersion></Hersteller><DatenLieferant>" +
               String.Empty +
               "</DatenLieferant><RC><Rueckgabe><Code>0</Code><Text>Ihre Anfrage wurde bearbeitet, es wurde(n) 0 Element(e) gefunden.</Text></Rueckgabe><Stack><Code>0</Code><Text>Ihre Anfrage wurde bearbeitet, es wurde(n) 0 Element(e) gefunden.</Text></Stack></RC></NutzdatenHeader><Nutzdaten><Datenabholung version=\"12\"><Anfrage></Anfrage></Datenabholung></Nutzdaten></Nutzdatenblock></DatenTeil></Elster>";
    }

    #region IDisposable

    /// <summary>
    /// Entsorgt die von OttoPayloadProcessor verwendeten Ressourcen.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Entsorgt die von OttoPayloadProcessor verwendeten Ressourcen.
    /// </summary>
    /// <param name="disposing">Sollen verwaltete Ressourcen entsorgt werden?</param>
    protected virtual void Dispose(bool disposing)
    {
        // Checks disposing before _disposed, so a call with false neither disposes nor marks the
        // object as disposed, and a later Dispose() still releases an owned facade.
        if (!disposing)
        {
            return;
        }

        if (_disposed)
        {
            return;
        }
        if (!_ottoFacadeIsDisposedExternally)
        {
            _ottoFacade.Dispose();
        }
        _disposed = true;
    }

    #endregion IDisposable
}
