/*
 * Settings for an ElsterBilanz transmission. Its data type version joins the data type with the
 * taxonomy string passed to the constructor.
 */
using System.Globalization;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.Elster.Transmission.Settings
{
  internal class TransmissionSettingsEbalance: TransmissionSettings
  {
    private readonly string _taxonomy;

    public TransmissionSettingsEbalance(string taxonomy, bool isTestTransmission, string producerId, IProviderInfo dataTransmitter)
      : base(isTestTransmission, producerId, dataTransmitter)
    {
      _taxonomy = taxonomy;
    }

    public override string Verfahren
    {
      get { return "ElsterBilanz"; }
    }

    public override string Datenart
    {
      get { return "Bilanz"; }
    }

    public override string DatenartVersion
    {
      // Example: taxonomy "6.5" gives "Bilanz_6.5". The invariant culture keeps the text the same
      // on any machine locale, and a null taxonomy gives "Bilanz_".
      get { return string.Format(CultureInfo.InvariantCulture, "{0}_{1}", Datenart, _taxonomy); }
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
      get { return ElsterTaxType.Ebalance; }
    }
  }
}
