/*
 * Holds the PIN information and lazily computed credentials for one certificate over an Otto
 * facade. On Dispose it releases that facade only if it built the facade itself; a facade passed
 * in by another owner stays that owner's to dispose.
 */
using System;

using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.OttoWrapper.NativeBindings;
using Lannetra.Components.OttoWrapper.NativeBindings.OttoTypes;

#pragma warning disable CS1591

namespace Lannetra.Components.OttoWrapper;

public class OttoKeyStoreHandler : IDisposable
{
    public PinInfo PinInfo { get; private set; }

    /// <summary>
    /// The ??= caches a non-null result in _credentials; a null result is not cached, so
    /// ExtractCredentials runs again on the next read.
    /// </summary>
    public ICertificateCredentials Credentials => _credentials ??= ExtractCredentials();

    private ICertificateCredentials _credentials;
    private readonly bool _ottoFacadeIsDisposedExternally;
    private readonly IOttoFacade _ottoFacade;
    private IntPtr _handle;
    private bool _disposed;

    public OttoKeyStoreHandler(ICertificate certificate) : this(new OttoFacade(), certificate)
    {
        _ottoFacadeIsDisposedExternally = false;
    }

    public OttoKeyStoreHandler(IOttoFacade ottoFacade, ICertificate certificate)
    {
        // Set for a supplied facade; the constructor that creates its own OttoFacade clears it so
        // Dispose disposes that facade.
        _ottoFacadeIsDisposedExternally = true;
        _ottoFacade = ottoFacade;
        PinInfo = GetPinInfos();
    }

    private PinInfo GetPinInfos()
    {
        // Fixed value, independent of the certificate passed to the constructor.
        return PinInfo.PIN_5_STELLIG;
    }

    private ICertificateCredentials ExtractCredentials()
    {
        return null;
    }

    #region IDisposable

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Repeat calls and calls with disposing false return at once, so only the first disposing
        // call can dispose an owned facade.
        if (_disposed)
        {
            return;
        }

        if (!disposing)
        {
            return;
        }

        if (!_ottoFacadeIsDisposedExternally)
        {
            _ottoFacade.Dispose();
        }

        _handle = IntPtr.Zero;
        _disposed = true;
    }

    #endregion
}
