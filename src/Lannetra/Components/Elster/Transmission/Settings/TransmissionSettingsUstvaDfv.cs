/*
 * Settings for an ElsterAnmeldung UStVA transmission. The data type version is built from the data
 * type and the taxable period passed to the constructor.
 */
using System.Globalization;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.Elster.Transmission.Settings
{
  internal class TransmissionSettingsUstvaDfv : TransmissionSettings
  {
    private readonly int _taxablePeriod;

    public TransmissionSettingsUstvaDfv(int taxablePeriod, bool isTestTransmission, string producerId, IProviderInfo dataTransmitter)
      : base(isTestTransmission, producerId, dataTransmitter)
    {
      _taxablePeriod = taxablePeriod;
    }

    public override string Verfahren
    {
      get { return "ElsterAnmeldung"; }
    }

    public override string Datenart
    {
      get { return "UStVA"; }
    }

    public override string DatenartVersion
    {
      // Example: a taxable period of 2023 gives "UStVA_2023". The invariant culture keeps the text
      // independent of the machine locale.
      get { return string.Format(CultureInfo.InvariantCulture, "{0}_{1}", Datenart, _taxablePeriod); }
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
      get { return ElsterTaxType.UstvaDfv; }
    }
  }
}
