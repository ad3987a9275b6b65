/*
 * Settings for the ElsterLohn2 data type DUeAnmelden. It needs no arguments beyond the base ones
 * and keeps the base defaults for encryption, transfer handle and delivery date.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.Elster.Transmission.Settings
{
  internal class TransmissionSettingsElstamAn: TransmissionSettings
  {
    public TransmissionSettingsElstamAn(bool isTestTransmission, string producerId, IProviderInfo dataTransmitter)
      : base(isTestTransmission, producerId, dataTransmitter)
    {
    }
    
    public override string Verfahren
    {
      get { return "ElsterLohn2"; }
    }

    public override string Datenart
    {
      get { return "DUeAnmelden"; }
    }

    public override string DatenartVersion
    {
      // There is no suffix, so the version is exactly "DUeAnmelden".
      get { return Datenart; }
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
      get { return ElsterTaxType.ElstamAn; }
    }
  }
}
