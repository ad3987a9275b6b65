using System;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Meta information about a transmission.
    /// </summary>
    public interface ITransmissionInfo
    {
        /// <summary>
        /// Gets the unique identifier connecting a send case with its transmission.
        /// </summary>
        Guid Guid { get; }

        /// <summary>
        /// Gets the application id used in the ELSTER header of a transmission.
        /// </summary>
        ApplicationId AppId { get; }

        /// <summary>
        /// Gets the action that will be called after the transmission with the result.
        /// </summary>
        Action<ITransmissionResult> ResultCallback { get; set; }

        /// <summary>
        /// Gets the action that will be called after the transmission steps with progress information.
        /// </summary>
        Action<TransmissionStep> ProgressCallback { get; set; }

        /// <summary>
        /// Gets the company code used in the tax office.
        /// </summary>
        string Company { get; }

        /// <summary>
        /// Gets the type of the transmission that identifies the transmitted data.
        /// </summary>
        SendCaseType Type { get; }

        /// <summary>
        /// Gets the tax office number.
        /// </summary>
        string TaxId { get; }

        /// <summary>
        /// Gets the details of the taxable period (e.g. 01 for January month period).
        /// Each send case type has its own period type.
        /// </summary>
        ITaxablePeriodDetails TaxablePeriodDetails { get; }

        /// <summary>
        /// Gets a value indicating whether the transmission should be a test transmission. 
        /// Attached with a Testmerker at elsterformular.
        /// </summary>
        bool IsTestTransmission { get; }

        /// <summary>
        /// When true, the data is validated but not sent.
        /// </summary>
        bool IsOnlyValidationNoTransmission { get; }

        /// <summary>
        /// Gets a value indicating whether the transmission is an ELStaM monthly retrieval of dataserver data.
        /// </summary>
        bool IsElstamMonthlyRetrieval { get; }

        /// <summary>
        /// Gets the transfer ticket id.
        /// </summary>
        string TransferTicket { get; }

        /// <summary>
        /// Gets the date when the send case was created (i.e. the tax data were entered).
        /// </summary>
        DateTime DateSupplied { get; }
    }
}
