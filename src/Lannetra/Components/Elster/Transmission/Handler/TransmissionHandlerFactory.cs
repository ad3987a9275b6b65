/*
 * Picks the transmission handler for a send case by switching on its Type, and hands every handler
 * the same processor and certificate. For LSTB_PROTOCOL and ElstamAenListAbh it also builds a
 * DataRetrievalProvider from the case's product name, product version and data provider. Any type
 * without a case throws.
 */
using System;
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    /// <summary>
    /// This factory class is responsible for creating transmission handler instances.
    /// </summary>
    public static class TransmissionHandlerFactory
    {
        /// <summary>
        /// The factory method to create new transmission handler instances.
        /// </summary>
        /// <param name="processor">The payload processor</param>
        /// <param name="sendCase">The send case</param>
        /// <param name="certificate">The payload certificate</param>
        /// <returns>A transmission handler</returns>
        public static ITransmissionHandler Create(IPayloadProcessor processor, ISendCase sendCase,
            ICertificate certificate)
        {
            var sendCaseType = sendCase.Type;

            switch (sendCaseType)
            {
                // UstVa and UstDv fall through to one shared handler class.
                case SendCaseType.UstVa:
                case SendCaseType.UstDv:
                    return new TransmissionHandlerUstvaDfv(processor, certificate);
                case SendCaseType.LstA:
                    return new TransmissionHandlerLsta(processor, certificate);
                case SendCaseType.LstB:
                    return new TransmissionHandlerLstb(processor, certificate);
                case SendCaseType.LSTB_PROTOCOL:
                {
                    // A Type of LSTB_PROTOCOL is taken to mean the object implements
                    // ISendCaseLstbProtocol. If it does not, the cast is null and reading
                    // ProductName throws.
                    var sendCaseLstbProtocol = sendCase as ISendCaseLstbProtocol;
                    var dataRetrieval = new DataRetrievalProvider(sendCaseLstbProtocol.ProductName,
                        sendCaseLstbProtocol.ProductVersion, sendCaseLstbProtocol.DataProvider);
                    return new TransmissionHandlerLstbProtocol(processor, certificate, dataRetrieval);
                }
                case SendCaseType.UstE:
                    return new TransmissionHandlerUste(processor, certificate);
                case SendCaseType.Zm:
                    return new TransmissionHandlerZm(processor, certificate);
                case SendCaseType.Ebalance:
                    return new TransmissionHandlerEbalance(processor, certificate);
                case SendCaseType.EueR:
                    return new TransmissionHandlerEuer(processor, certificate);
                case SendCaseType.ElstamAn:
                    return new TransmissionHandlerElstamAn(processor, certificate);
                case SendCaseType.ElstamAb:
                    return new TransmissionHandlerElstamAb(processor, certificate);
                case SendCaseType.ElstamUm:
                    return new TransmissionHandlerElstamUm(processor, certificate);
                // This handler sends a listing request first and then fetches the listed ids. The
                // provider pulls the ids from the first response and builds the second payload and
                // the confirmation.
                case SendCaseType.ElstamAenListAbh:
                {
                    var sendCaseElstamAendListAbh = sendCase as ISendCaseElstamAendListAbh;
                    var dataRetrieval = new DataRetrievalProvider(sendCaseElstamAendListAbh.ProductName,
                        sendCaseElstamAendListAbh.ProductVersion, sendCaseElstamAendListAbh.DataProvider);
                    return new TransmissionHandlerElstamAendListAbh(processor, certificate, dataRetrieval);
                }
                // No DataRetrievalProvider is needed here, because this handler only overrides the
                // settings and reports failures as not repeatable.
                case SendCaseType.ElstamAenListAbhConfirmation:
                    return new TransmissionHandlerElstamAendListAbhConfirmation(processor, certificate);
                // Any SendCaseType value with no case above ends here and throws
                // ArgumentOutOfRangeException with no message.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
