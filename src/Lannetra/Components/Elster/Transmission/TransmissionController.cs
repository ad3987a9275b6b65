/*
 * Coordinates sending a queue of send cases. Cases are loaded from a repository or added directly,
 * then Transmit walks them lazily, sending each through a payload processor and a handler,
 * recording the outcome and invoking the caller's callbacks. After each case it may send an info
 * record with certificate details and an anonymized tail of eric.log, gated by telemetry consent
 * and several options flags. The case list is shared by the load, add, clear and transmit methods,
 * and it stays filled after a transmission until it is cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lannetra.Components.Elster.Transmission.Handler;
using Lannetra.Components.Elster.Transmission.Provider;
using Lannetra.Components.Elster.Transmission.Result;
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.EricWrapper;
using Lannetra.Telemetry.UserPermission;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.Elster.Transmission
{
  public class TransmissionController
  {
    /// <summary>
    /// Cases are kept in the order they were loaded or added, and Transmit processes them in that
    /// order. Only ClearSendCases removes entries.
    /// </summary>
    private readonly ICollection<ISendCase> _sendCases;

    private readonly ISendCaseRepository _repository;

    /// <summary>
    /// This flag only decides whether the info record reports an outbox or a direct transmission.
    /// </summary>
    private readonly bool _deliveredByOutbox;

    private readonly string _dataPath;

    private readonly EricProvider _ericProvider;
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public TransmissionController(ISendCaseRepository repository, string dataPath, bool deliveredByOutbox) : this(repository, new EricProvider(), dataPath, deliveredByOutbox)
    {
    }

    /// <summary>
    /// Takes an EricProvider from the caller, where the public constructor creates a new one.
    /// </summary>
    internal TransmissionController(ISendCaseRepository repository, EricProvider ericProvider, string dataPath, bool deliveredByOutbox)
    {
      _sendCases = new List<ISendCase>();

      _repository = repository;
      _dataPath = dataPath;
      _deliveredByOutbox = deliveredByOutbox;
      _ericProvider = ericProvider;
    }

    public bool HasSendCases
    {
      get { return _sendCases.Any(); }
    }

    /// <summary>
    /// Bereitet die SendCases zur Übertragung vor. 
    /// </summary>
    public void LoadSendCases()
    {
      // Appends without clearing first, so a second call adds every repository case again.
      foreach (var sendCaseGuid in _repository.SendCaseGuids)
      {
        ISendCase sendCase = SendCaseFactory.CreateSendCase(sendCaseGuid, _repository, _dataPath);
        _sendCases.Add(sendCase);
      }
      if (_sendCases.Count > 0)
      {
        Log.Debug(CultureInfo.InvariantCulture, "Loaded the following send cases: {0}", string.Join("; ", _sendCases.Select(s => s.Guid.ToString())));
        return;
      }
      Log.Debug("No send cases loaded");
    }
    
    /// <summary>
    /// Runs eagerly, so the cases are added even if the returned GUIDs are ignored. GUIDs come back
    /// in input order, and duplicates are not filtered.
    /// </summary>
    public IEnumerable<Guid> AddSendCases(IEnumerable<ISendCase> sendCases)
    {
      var guids = new List<Guid>();
      foreach (var sendCase in sendCases)
      {
        _sendCases.Add(sendCase);
        guids.Add(sendCase.Guid);
      }
      return guids;
    }

    public void ClearSendCases()
    {
      _sendCases.Clear();
    }
    
    /// <summary>
    /// This is an iterator, so nothing runs, not even the certificate update, until enumeration
    /// starts. Each case is sent only after its TransmissionInfo has been yielded and the caller
    /// resumes. Stopping enumeration early leaves the remaining cases unsent, and changing the case
    /// list during enumeration makes the list enumerator throw.
    /// </summary>
    public IEnumerable<ITransmissionInfo> Transmit(ICertificate certificate)
    {
      UpdateActiveCertificateProperties(certificate);
      foreach (ISendCase sendCase in _sendCases)
      {
        ITransmissionInfo transmissionInfo = sendCase.TransmissionInfo;
        yield return transmissionInfo;
        // Runs after the caller resumes, so a progress callback set on the yielded info is already
        // in place.
        ITransmissionResult result = Transmit(sendCase, certificate, transmissionInfo.ProgressCallback);
        // In validation-only mode the case keeps its current state and only gets a new timestamp,
        // and the result is not applied to the case.
        if (Options.OnlyValidationNoTransmission)
        {
          _repository.SetStatus(sendCase.Guid, sendCase.State, DateTime.Now);
        }
        else
        {
          sendCase.Update(_repository, certificate, result);
        }

        if (sendCase.TransmissionInfo.ResultCallback != null)
        {
          sendCase.TransmissionInfo.ResultCallback(result);
        }
        // Runs for every case, failed or validation-only, and SendInfoId decides whether anything
        // is actually sent.
        SendInfoId(sendCase.InfoId, certificate, sendCase);
      }
    }
    
    private ITransmissionResult Transmit(ISendCase sendCase, ICertificate certificate, Action<TransmissionStep> progressCallback)
    {
      Log.Trace("ITransmissionResult Transmit");
      Log.Debug("SendCase: {0} Testcase: {1}", sendCase.Type, sendCase.IsTestCase);
      // When a test return code is configured, every case fails with that code and no processor is
      // created.
      ITransmissionResult result = GetTestFailure();
      if (result != null)
      {
        return result;
      }
      // The processor is disposed when the handler returns or throws.
      using (IPayloadProcessor payloadProcessor = _ericProvider.CreateMatchingProcessor(sendCase, _repository.Proxy))
      {
        return TransmissionHandlerFactory.Create(payloadProcessor, sendCase, certificate)
                                         .Transmit(sendCase, progressCallback);
      }
    }

    private void SendInfoId(IInfoId infoId, ICertificate certificate, ISendCase sendCase)
    {
      if (!CanSendUserData)
        return;
      // Live transmissions are skipped when the logging option is set, and validation-only runs
      // are always skipped.
      if ((Options.IsLoggingRegKeySet && IsNotATestTransmission(sendCase)) || Options.OnlyValidationNoTransmission)
        return;
      AddMissingInfoIdEntries(infoId, certificate, sendCase);
      infoId.Send();
    }

    private void AddMissingInfoIdEntries(IInfoId infoId, ICertificate certificate, ISendCase sendCase)
    {
      infoId.TransmissionType = _deliveredByOutbox ? TransmissionType.Outbox : TransmissionType.Direct;
      // The date comes first as eight digits in yyyyMMdd form. If there is a public key, a newline
      // and at most its first 40 characters follow, a shorter key is kept whole, and a null key
      // leaves only the date.
      var pubKeyData = certificate.ValidityDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
      string pubkey = certificate.PublicKey;
      if(pubkey != null)
        pubKeyData += "\n" + (pubkey.Length >= 40 ? pubkey.Substring(0,40) : pubkey);
      infoId.PublicKey = pubKeyData;
      infoId.CertificateId = GetCertificateId(certificate);
      var ericLog = GetEricLog();
      if (!string.IsNullOrEmpty(ericLog))
        infoId.EricLog = Anonymize(GetLastNLines(ericLog,50), sendCase);
      infoId.Comment = BuildCommentString();
      
      // Resetting these after they are copied into the comment keeps one case's notes out of the
      // next case's record.
      Options.CertificateMatches = string.Empty;
      Options.CertificateMatchesGivenTaxCase = string.Empty;
    }

    private string BuildCommentString()
    {
      return Options.CertificateMatches + Options.CertificateMatchesGivenTaxCase;
    }

    private void UpdateActiveCertificateProperties(ICertificate certificate)
    {
      if (certificate.Properties != null)
      {
        _repository.SetActiveCertificateProperties(certificate.Properties);
      }
    }

    private static string GetLastNLines(string text, int n)
    {
      // if text is empty don't do anything
      if (string.IsNullOrEmpty(text))
        return text;
      List<string> lines = GetLines(text).ToList();
      // Example: with 120 lines and n = 50, 70 lines are skipped; with 30 lines, none are skipped.
      IEnumerable<string> relevantLines = lines.Skip(Math.Max(0, lines.Count - n));
      
      // Lines were trimmed and are rejoined with the platform newline, so carriage returns from
      // CRLF input are dropped.
      return string.Join(Environment.NewLine, relevantLines);
    }

    private static IEnumerable<string> GetLines(string text)
    {
      return text.Split('\n').Select(line => line.Trim());
    }

    private static string Anonymize(string text, ISendCase sendCase)
    {
      // if text is empty don't do anything
      if (string.IsNullOrEmpty(text))
        return text;
      string firmName = sendCase.TransmissionInfo.Company;
      string taxNumber = sendCase.TransmissionInfo.TaxId;
      // Replace is ordinal and case-sensitive, so other spellings of the name stay in the text.
      if (!string.IsNullOrEmpty(firmName))
        text = text.Replace(firmName, StringUtil.Anonymize(firmName)); // replace firmname (incl. person names)
      if (!string.IsNullOrEmpty(taxNumber))
        text = text.Replace(taxNumber, StringUtil.Anonymize(taxNumber, 3)); // replace taxnumber
      return text;
    }

    private static string GetEricLog()
    {
      // Returns null when the file is missing, and returns an error text in place of the log when
      // reading throws an IOException. Other exceptions propagate.
      string fullName = Path.Combine(Options.ElsterLogDir, "eric.log");
      if (File.Exists(fullName))
      {
        var ericLog = "";
        try
        {
          ericLog = File.ReadAllText(fullName);
        }
        catch (IOException ex)
        {
          ericLog = $"eric.log konnte nicht geöffnet werden: {ex.Message}";
        }
        return ericLog;
      }
      return null;
    }

    private static ITransmissionResult GetTestFailure()
    {
      string returnCode = Options.TestReturnCode;
      if (string.IsNullOrEmpty(returnCode))
        return null;
      // The subcode also comes from options and is passed on without any check.
      return TransmissionFailure.Create(returnCode, Options.TestSubcode, "Sie haben den Testmodus der dynamischen Fehlermeldungen aktiviert!", null);
    }

    private static bool CanSendUserData
    {
      get
      {
        return TelemetrySettings.IsTelemetryEnabled();
      }
    }

    /// <summary>
    /// Stick certificates report their name, and software certificates report their register type
    /// as text. Any other certificate type gives an empty string.
    /// </summary>
    private static string GetCertificateId(ICertificate certificate)
    {
      SoftwareCertificate softwareCertificate = certificate as SoftwareCertificate;
      string certificateRegisterType = string.Empty;
      if (softwareCertificate != null)
      {
        switch (softwareCertificate.Properties.RegisterType)
        {
          case CertificateRegisterType.Unbekannt:
            certificateRegisterType = "Unbekannt";
            break;
          case CertificateRegisterType.Person:
            certificateRegisterType = "Person";
            break;
          case CertificateRegisterType.Organisation:
            certificateRegisterType = "Organisation";
            break;
          case CertificateRegisterType.Rechteverwalter:
            certificateRegisterType = "Rechteverwalter";
            break;
          case CertificateRegisterType.BZStInland:
            certificateRegisterType = "BZStInland";
            break;
          case CertificateRegisterType.BZStAusland:
            certificateRegisterType = "BZStAusland";
            break;
          case CertificateRegisterType.BZStKevizz:
            certificateRegisterType = "BZStKevizz";
            break;
          default:
            certificateRegisterType = "default";
            break;
        }
      }

      StickCertificate stickCertificate = certificate as StickCertificate;
      if (stickCertificate != null)
        return stickCertificate.Name;
      return certificateRegisterType;
    }
    
    private static bool IsNotATestTransmission(ISendCase sendCase)
    {
      // A case counts as a test if either its own flag or the global Testmerker option is on.
      return !sendCase.IsTestCase && !Options.TestmerkerActivated;
    }
  }
}
