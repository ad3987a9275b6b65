/*
 * Holds the fixed parameters that describe one kind of tax transmission. The base class stores the
 * test flag, producer id and data transmitter given at construction. Each subclass supplies the
 * procedure, data type, data type version, operation, test marker value and tax type as constant
 * or derived strings. Payload encryption, transfer handle and delivery date default to off or
 * null, and only the subclasses that need them override them.
 */
using System;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.Elster.Transmission.Settings
{
  internal abstract class TransmissionSettings: ITransmissionSettings
  {
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Values are stored exactly as given, and nothing here rejects a null producer id or
    /// transmitter.
    /// </summary>
    protected TransmissionSettings(bool isTestTransmission, string producerId, IProviderInfo dataTransmitter)
    {
      Log.Debug("testCase: {0}", isTestTransmission);
      IsTestCase = isTestTransmission;
      ProducerId = producerId;
      DataTransmitter = dataTransmitter;
    }

    public bool IsTestCase { get; private set; }

    public string Testmerker
    {
      get
      {
        // Testmerker darf nur im Test gesetzt werden, Erics Payload-Validierung erlaubt z.B. keinen Testmerker für LStA und pdfds
        if (!IsTestCase)
          return null;
        // Every subclass defines a value, so a test transmission never gets null here.
        return TestmerkerValue;
      }
    }

    public abstract string Verfahren { get; }

    public abstract string Datenart { get; }

    public abstract string DatenartVersion { get; }

    public abstract string Vorgang { get; }

    protected abstract string TestmerkerValue { get; }

    public abstract ElsterTaxType ElsterTaxType { get; }

    public virtual bool EncryptPayload
    {
      get { return false; }
    }

    public virtual nint? TransferHandle
    {
      get { return null; }
    }

    public string ProducerId { get; private set; }

    public IProviderInfo DataTransmitter { get; private set; }

    public virtual DateTime? DeliveryDate
    {
      get { return null; }
    }
  }
}
