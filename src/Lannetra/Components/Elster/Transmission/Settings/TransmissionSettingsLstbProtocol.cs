/*
 * Settings for fetching LStB results through ElsterDatenabholung. It reports the same Lstb tax
 * type as the sending class but uses the mailbox data types, choosing confirmation or query from a
 * flag that defaults to query. It is the only settings class that supplies a delivery date, and it
 * returns a zero transfer handle.
 */
using System;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.Elster.Transmission.Settings
{
  internal class TransmissionSettingsLstbProtocol: TransmissionSettings
  {
    private DateTime _deliveryDate;

    private bool _isConfirmation;
    
    public TransmissionSettingsLstbProtocol(DateTime deliveryDate, bool isTestTransmission, string producerId, IProviderInfo dataTransmitter, bool isConfirmation = false)
      : base(isTestTransmission, producerId, dataTransmitter)
    {
      _deliveryDate = deliveryDate;
      _isConfirmation = isConfirmation;
    }
    
    public override string Verfahren
    {
      get { return "ElsterDatenabholung"; }
    }

    public override string Datenart
    {
      // Example: isConfirmation true gives "PostfachBestaetigung" and a version of
      // "PostfachBestaetigung_31".
      get { return _isConfirmation ? "PostfachBestaetigung" : "PostfachAnfrage" ; }
    }

    public override string DatenartVersion
    {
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
      get { return ElsterTaxType.Lstb; }
    }

    public override nint? TransferHandle
    {
      get { return IntPtr.Zero; }
    }
    
    public override DateTime? DeliveryDate
    {
      // The result is never null here, because the stored DateTime is wrapped as is. A default
      // DateTime passed in comes back unchanged rather than as null.
      get { return _deliveryDate; }
    }
  }
}
