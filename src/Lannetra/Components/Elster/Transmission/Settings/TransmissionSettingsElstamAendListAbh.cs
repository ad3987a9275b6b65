/*
 * Settings for an ElsterDatenabholung mailbox request. The SendCaseType given to the constructor
 * picks a query or a confirmation data type, and the version appends "_31" to that choice. Unlike
 * most settings classes it returns a zero transfer handle instead of null.
 */
using System;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.Elster.Transmission.Settings
{
  internal class TransmissionSettingsElstamAendListAbh: TransmissionSettings
  {
    /// <summary>
    /// The constructor always overwrites this initial value with its argument.
    /// </summary>
    private SendCaseType _type = SendCaseType.ElstamAenListAbh;

    public TransmissionSettingsElstamAendListAbh(bool isTestTransmission, string producerId, IProviderInfo dataTransmitter, SendCaseType type)
      : base(isTestTransmission, producerId, dataTransmitter)
    {
      _type = type;
    }

    public override string Verfahren
    {
      get { return "ElsterDatenabholung"; }
    }

    public override string Datenart
    {
      // Only ElstamAenListAbhConfirmation gives a confirmation. Every other type, including the
      // default, gives a query.
      get { return _type != SendCaseType.ElstamAenListAbhConfirmation ? "PostfachAnfrage" : "PostfachBestaetigung"; }
    }

    public override string DatenartVersion
    {
      // Example: ElstamAenListAbhConfirmation gives "PostfachBestaetigung_31", and any other type
      // gives "PostfachAnfrage_31".
      get { return Datenart + "_31"; }
    }

    public override string Vorgang
    {
      get { return "send-Auth"; }
    }

    protected override string TestmerkerValue
    {
      get { return "700000001"; }
    }
    
    public override ElsterTaxType ElsterTaxType
    {
      get { return ElsterTaxType.ElstamAendListAbh; }
    }

    public override nint? TransferHandle
    {
      // The handle is non-null and zero, so callers get a value rather than the base class's null.
      get { return IntPtr.Zero; }
    }
  }
}
