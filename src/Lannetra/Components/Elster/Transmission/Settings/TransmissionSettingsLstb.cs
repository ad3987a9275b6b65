/*
 * Settings for an ElsterLohn LStB transmission. It is the only one of these settings classes that
 * turns payload encryption on, and its data type version is the procedure name.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.Elster.Transmission.Settings
{
  internal class TransmissionSettingsLstb : TransmissionSettings
  {
    public TransmissionSettingsLstb(bool isTestTransmission, string producerId, IProviderInfo dataTransmitter)
      : base(isTestTransmission, producerId, dataTransmitter)
    {
    }

    public override string Verfahren
    {
      get { return "ElsterLohn"; }
    }

    public override string Datenart
    {
      get { return "LStB"; }
    }

    public override string DatenartVersion
    {
      // This gives "ElsterLohn", the Verfahren value, not a string built from "LStB".
      get { return Verfahren; }
    }

    public override string Vorgang
    {
      get { return "send-Auth"; }
    }

    protected override string TestmerkerValue
    {
      get { return "220002000"; }
    }

    public override ElsterTaxType ElsterTaxType
    {
      get { return ElsterTaxType.Lstb; }
    }
    
    /// <summary>
    /// Overrides the base class's false.
    /// </summary>
    public override bool EncryptPayload
    {
      get { return true; }
    }
  }
}
