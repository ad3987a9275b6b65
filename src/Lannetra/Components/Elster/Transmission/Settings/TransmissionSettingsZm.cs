/*
 * Settings for the ElsterExtern procedure with data type ZMDO. It has no period suffix and keeps
 * the base defaults for encryption, transfer handle and delivery date.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.Elster.Transmission.Settings
{
  internal class TransmissionSettingsZm : TransmissionSettings
  {
    public TransmissionSettingsZm(bool isTestTransmission, string producerId, IProviderInfo dataTransmitter)
      : base(isTestTransmission, producerId, dataTransmitter)
    {
    }

    public override string Verfahren
    {
      get { return "ElsterExtern"; }
    }

    public override string Datenart
    {
      get { return "ZMDO"; }
    }

    public override string DatenartVersion
    {
      get { return Datenart; }
    }

    public override string Vorgang
    {
      get { return "send-Auth"; }
    }

    protected override string TestmerkerValue
    {
      get { return "700000004"; }
    }
    
    public override ElsterTaxType ElsterTaxType
    {
      get { return ElsterTaxType.Zm; }
    }
  }
}
