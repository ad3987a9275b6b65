/*
 * Send case of type ElStAMAntragsliste that has no PDF protocol and, after a successful
 * transmission, also stores a confirmation string. It carries product and data provider details
 * that callers set. Its limits on request ids and request size are public constants.
 */
using System;
using Lannetra.Components.Elster.TransmissionInterfaces;
using ApplicationId = Lannetra.Components.Elster.TransmissionInterfaces.ApplicationId;
using System.Globalization;
using Lannetra.Components.Elster.Transmission.Provider;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public class SendCaseElstamAendListAbh : SendCaseBase, ISendCaseElstamAendListAbh
    {
        public const int MaxNumberOfRequestIds = 100;
        public const int MaxSizeOfRequest = 18874368;

        public SendCaseElstamAendListAbh(bool isTestCase, string dataPath)
            : base(isTestCase, dataPath)
        {
        }

        public override SendCaseType Type { get { return SendCaseType.ElStAMAntragsliste; } }

        /// <summary>
        /// Returning null makes the base StoreSuccess skip the PDF step, so no PDF file object is
        /// ever created for this case.
        /// </summary>
        public override IPdfFile PdfProtocol
        {
            get { return null; }
        }

        public override string ProducerId
        {
            get
            {
                switch (ApplicationId)
                {
                    case ApplicationId.Ericsb:
                        return "20217";
                    case ApplicationId.Ericasb:
                        return "20216";
                    default:
                        throw new System.ArgumentOutOfRangeException("Application", "The given application id not valid at this point");
                }
            }
        }

        protected override void StoreSuccess(ISendCaseRepository repository)
        {
            // The confirmation is written after the base steps, so status, protocol and ticket are
            // already stored. A null or empty Confirmation stores nothing extra.
            base.StoreSuccess(repository);
            if (string.IsNullOrEmpty(Confirmation))
                return;

            Log.Debug(CultureInfo.InvariantCulture, "Store confirmation: {0}", Confirmation);
            repository.SetConfirmation(Guid, Confirmation);
        }

        /// <summary>
        /// Set by the caller before Update. StoreSuccess reads it to decide whether a confirmation
        /// is written.
        /// </summary>
        public string Confirmation { get; set; }
        public string ProductName { get; set; }
        public Version ProductVersion { get; set; }
        public IProviderInfo DataProvider { get; set; }
    }
}
