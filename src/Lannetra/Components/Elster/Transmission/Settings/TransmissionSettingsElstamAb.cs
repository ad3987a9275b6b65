/*
 * Settings for the ElsterLohn2 data type DUeAbmelden. It takes no extra constructor arguments and
 * keeps the base defaults for encryption, transfer handle and delivery date.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.Elster.Transmission.Settings
{
  internal class TransmissionSettingsElstamAb: TransmissionSettings
  {
    public TransmissionSettingsElstamAb(bool isTestTransmission, string producerId, IProviderInfo dataTransmitter)
      : base(isTestTransmission, producerId, dataTransmitter)
    {
    }
    
    public override string Verfahren
    {
      get { return "ElsterLohn2"; }
    }

    public override string Datenart
    {
      get { return "DUeAbmelden"; }
    }

    public override string DatenartVersion
    {
      // There is no period or number suffix, so the version is exactly "DUeAbmelden".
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
      get { return ElsterTaxType.ElstamAb; }
    }
  }
}
