/*
 * Creates payload processors and gives access to a certificate through a KeyStoreHandler, logging
 * each step. UpdateCredentials opens the key store for a certificate and copies its credentials
 * back into that certificate. CanEstablishLink only tests whether opening the key store succeeds.
 */
using System.Globalization;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.EricWrapper;

namespace Lannetra.Components.Elster.Transmission.Provider
{
    public class EricProvider
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public virtual IPayloadProcessor CreateMatchingProcessor(ISendCase sendCase)
        {
            return CreateMatchingProcessor(sendCase, null);
        }

        /// <summary>
        /// The send case is ignored. Each call returns a new PayloadProcessor built from the given
        /// proxy settings, which are null when the one-argument overload is used.
        /// </summary>
        public virtual IPayloadProcessor CreateMatchingProcessor(ISendCase sendCase, IProxySettings proxySettings)
        {
            Log.Info("Create payload processor");

            return new PayloadProcessor(proxySettings);
        }

        public virtual void UpdateCredentials(ICertificate certificate)
        {
            Log.Info("Update the certificate credentials");

            using (var keyStoreHandler = new KeyStoreHandler(certificate))
            {
                Log.Debug(CultureInfo.InvariantCulture, "Pin valid? {0}", keyStoreHandler.Credentials.PinIsValid ? "true" : "false");
                Log.Debug(CultureInfo.InvariantCulture, "Certificate properties: {0}", keyStoreHandler.Credentials.Properties);

                certificate.UpdateCredentials(keyStoreHandler.Credentials);
            }
        }

        public virtual bool CanEstablishLink(ICertificate certificate)
        {
            Log.Info("Try to establish a link to the certificate");

            try
            {
                // Opening the handler and disposing it at once is the whole test. A
                // TransmissionException here is logged as a warning and turned into false; any
                // other exception propagates.
                using (var keyStoreHandler = new KeyStoreHandler(certificate))
                {
                }
            }
            catch (TransmissionException exception)
            {
                Log.Warn(exception.ToString());
                return false;
            }

            return true;
        }
    }
}
