/*
 * Opens an ERiC certificate handle for one key store on construction and exposes it, with the PIN,
 * as the encryption parameters ERiC calls take. The constructor asks the facade for the handle and
 * PIN information at once, so the handle lives until Dispose closes it. The PIN is copied from a
 * SecureString into a BSTR that is zeroed and freed after use. Credentials are gathered on first
 * access and cached.
 */
using System;
using System.Runtime.InteropServices;
using Lannetra.Components.EricWrapper.EricTypes;
using Lannetra.Components.EricWrapper.NativeBindings.EricTypes;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.EricWrapper
{
    public class KeyStoreHandler : IDisposable
    {
        private const String ElsterUsbToken = "starsignpkcs11_w32.dll";

        private readonly ICertificate _certificate;
        private readonly IEricFacade _ericFacade;
        /// <summary>
        /// Read in Dispose: when true, the facade is left to its owner. The constructor shown sets
        /// it to true.
        /// </summary>
        private readonly Boolean _ericFacadeIsDisposedExternally;

        /// <summary>
        /// Set from EstablishCertificateHandle in the constructor and placed in every parameter
        /// object. Dispose resets it to IntPtr.Zero.
        /// </summary>
        private IntPtr _handle;
        private Boolean _disposed;
        private ICertificateCredentials _credentials;

        public KeyStoreHandler(ICertificate certificate) : this(new EricFacade(), certificate)
        {
        }

        internal KeyStoreHandler(IEricFacade ericFacade, ICertificate certificate)
        {
            _certificate = certificate;
            _ericFacadeIsDisposedExternally = true;
            _ericFacade = ericFacade;
            // Must run after _certificate and _ericFacade are assigned, because it reads both and
            // stores _handle as a side effect.
            PinInfo = GetPinInfos();
        }

        public PinInfo PinInfo { get; private set; }
        
        /// <summary>
        /// ExtractCredentials never returns null, so it runs at most once and later reads return
        /// the cached object.
        /// </summary>
        public ICertificateCredentials Credentials => _credentials ?? (_credentials = ExtractCredentials());

        public static implicit operator EricVerschluesselungsParameter(KeyStoreHandler handler)
        {
            // A null handler converts to null instead of throwing.
            return handler?.ToEricVerschluesselungsParameter();
        }

        public EricVerschluesselungsParameter ToEricVerschluesselungsParameter()
        {
            var pinPtr = IntPtr.Zero;
            try
            {
                // A null PIN is passed on as an empty string.
                if (_certificate.Pin != null)
                {
                    pinPtr = Marshal.SecureStringToBSTR(_certificate.Pin);
                }
                else
                {
                    pinPtr = Marshal.StringToBSTR(string.Empty);
                }
                return new EricVerschluesselungsParameter()
                {
                    ZertifikatHandle = _handle,
                    Pin = Marshal.PtrToStringBSTR(pinPtr)
                };
            }
            finally
            {
                // Zeroes the unmanaged copy before freeing it; the returned parameter keeps the
                // managed string made from it just before.
                Marshal.ZeroFreeBSTR(pinPtr);
            }
        }

        internal String GetElsterCertificatePath()
        {
            return _certificate.KeyStore;
        }

        /// <summary>
        /// Same conversion as in ToEricVerschluesselungsParameter, returning only the PIN text.
        /// </summary>
        internal String GetElsterCertificatePin()
        {
            var pinPtr = IntPtr.Zero;
            try
            {
                if (_certificate.Pin != null)
                {
                    pinPtr = Marshal.SecureStringToBSTR(_certificate.Pin);
                }
                else
                {
                    pinPtr = Marshal.StringToBSTR(string.Empty);
                }

                return Marshal.PtrToStringBSTR(pinPtr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(pinPtr);
            }
        }

        private PinInfo GetPinInfos()
        {
            var result = _ericFacade.EstablishCertificateHandle(_certificate.KeyStore);
            _handle = result.Item1;
            // Item1 was the handle; Item2 is the PIN information, cast to PinInfo before being
            // returned.
            var pinInfo = (PinInfo)result.Item2;
            HandlePinInfos(pinInfo);
            return pinInfo;
        }

        private ICertificateCredentials ExtractCredentials()
        {
            String certificateProperties = null;
            String publicKey = null;
            // For the ElsterUsbToken key store the PIN counts as valid without asking the facade;
            // otherwise the SecureString PIN is converted and checked. This check sits outside the
            // try, so its exceptions propagate.
            var pinIsValid = _certificate.KeyStore.Equals(ElsterUsbToken) || _ericFacade.IsCertificatePinValid(_certificate.KeyStore, StringUtil.SecureStringToString(_certificate.Pin));
            // A TransmissionException from either read is swallowed, leaving null in whatever was
            // not read yet. A failure in GetPublicKey still keeps the properties.
            try
            {
                // Goes through the implicit conversion above, so the current handle and PIN are
                // used.
                var ericCertificate = (EricVerschluesselungsParameter)this;
                certificateProperties = _ericFacade.GetCertificateProperties(ericCertificate);
                publicKey = _ericFacade.GetPublicKey(ericCertificate);
            }
            catch (TransmissionException) { }

            return new CertificateCredentials()
            {
                PinIsValid = pinIsValid,
                Properties = certificateProperties,
                PublicKey = publicKey
            };
        }

        private static void HandlePinInfos(PinInfo pinInfo)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // Repeated calls do nothing.
            if (_disposed)
            {
                return;
            }
            // With disposing false nothing is released and _disposed stays false.
            if (!disposing)
            {
                return;
            }

            try
            {
                _ericFacade.CloseCertificateHandle(_handle);
            }
            catch (TransmissionException) { }   // never throw exceptions in Dispose
            if (!_ericFacadeIsDisposedExternally)
            {
                _ericFacade.Dispose();
            }
            // Cleared after closing, so parameters built later carry zero instead of the closed
            // handle.
            _handle = IntPtr.Zero;
            _disposed = true;
        }
    }
}
