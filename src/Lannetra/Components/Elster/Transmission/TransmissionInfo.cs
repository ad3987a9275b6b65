/*
 * A mutable carrier for one send case's identifying data, tax type, test and validation flags, and
 * the progress and result callbacks the transmission loop invokes.
 */
using System;
using Lannetra.Components.Elster.TransmissionInterfaces;
using ApplicationId = Lannetra.Components.Elster.TransmissionInterfaces.ApplicationId;

namespace Lannetra.Components.Elster.Transmission
{
  public class TransmissionInfo: ITransmissionInfo
  {
    public TransmissionInfo()
    {
      // Every other property keeps its type default, so both callbacks are null until a caller
      // sets them.
      IsElstamMonthlyRetrieval = false;
    }
    
    public Guid Guid { get; set; }
    public ApplicationId AppId { get; set; }
    /// <summary>
    /// The transmission loop checks this for null before calling it.
    /// </summary>
    public Action<ITransmissionResult> ResultCallback { get; set; }
    /// <summary>
    /// The transmission loop passes this on unchecked, so a null value reaches the handler as is.
    /// </summary>
    public Action<TransmissionStep> ProgressCallback { get; set; }
    public string Company { get; set; }
    public SendCaseType Type { get; set; }
    public string TaxId { get; set; }
    public ITaxablePeriodDetails TaxablePeriodDetails { get; set; }
    public bool IsTestTransmission { get; set; }
    public bool IsOnlyValidationNoTransmission { get; set; }
    public bool IsElstamMonthlyRetrieval { get; set; }
    public string TransferTicket { get; set; }
    public DateTime DateSupplied { get; set; }
  }
}
