/*
 * Exposes the native Otto library through IOttoFacade by forwarding every call, with its arguments
 * and out parameters unchanged, to one IOttoNativeBindings instance and handing back its status
 * code or raw value. The facade creates that bindings instance at construction from the program
 * path that Helper.GetElsterProgPath returns, owns it, and releases it in Dispose. No status code
 * is checked here, so callers pass results to OttoErrorHandler if they want logging or exceptions.
 */
using System;

using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.OttoWrapper.NativeBindings;
using Lannetra.Components.OttoWrapper.NativeBindings.OttoTypes;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.OttoWrapper;

public class OttoFacade : IOttoFacade
{
    /// <summary>
    /// Gives callers the same bindings instance the facade forwards to; after Dispose it returns
    /// null.
    /// </summary>
    public IOttoNativeBindings NativeBindings => _ottoNativeBindings;

    /// <summary>
    /// Not readonly because Dispose sets it to null; after that, every forwarding method throws
    /// NullReferenceException when it dereferences the field.
    /// </summary>
    private IOttoNativeBindings _ottoNativeBindings;
    private bool _disposed;

    public OttoFacade() : this(null)
    {
    }

    public OttoFacade(IProxySettings proxySettings)
    {
        // The bindings are built from the PathToOtto property, so the program path is read once
        // per facade, at this point.
        _ottoNativeBindings = new OttoNativeBindings(PathToOtto);
    }

    #region IOtto

    public OttoStatusCode InstanzErzeugen(string logPfad, OttoLogCallback logCallback, IntPtr logCallbackBenutzerdaten, out IntPtr instance)
    {
        return _ottoNativeBindings.OttoInstanzErzeugen(logPfad, logCallback, logCallbackBenutzerdaten, out instance);
    }

    public OttoStatusCode OttoZertifikatOeffnen(IntPtr instance, string pathCertificate, string certificatePassword, out IntPtr certificateHandle)
    {
        return _ottoNativeBindings.OttoZertifikatOeffnen(instance, pathCertificate, certificatePassword, out certificateHandle);
    }

    public OttoStatusCode OttoPruefsummeErzeugen(IntPtr instance, out IntPtr pruefsumme)
    {
        return _ottoNativeBindings.OttoPruefsummeErzeugen(instance, out pruefsumme);
    }

    public OttoStatusCode OttoRueckgabepufferErzeugen(IntPtr instance, out IntPtr rueckgabepuffer)
    {
        return _ottoNativeBindings.OttoRueckgabepufferErzeugen(instance, out rueckgabepuffer);
    }

    public OttoStatusCode InstanzFreigeben(IntPtr ottoInstanz)
    {
        return _ottoNativeBindings.OttoInstanzFreigeben(ottoInstanz);
    }

    public OttoStatusCode OttoVersandBeginnen(IntPtr instance, IntPtr signiertePruefsumme, string herstellerId, out IntPtr versand)
    {
        return _ottoNativeBindings.OttoVersandBeginnen(instance, signiertePruefsumme, herstellerId, out versand);
    }

    public OttoStatusCode OttoVersandFortsetzen(IntPtr versand, IntPtr datenBlock, ulong datenBlockGroesse)
    {
        return _ottoNativeBindings.OttoVersandFortsetzen(versand, datenBlock, datenBlockGroesse);
    }

    public OttoStatusCode OttoVersandAbschliessen(IntPtr versand, out IntPtr objektId)
    {
        return _ottoNativeBindings.OttoVersandAbschliessen(versand, out objektId);
    }

    public OttoStatusCode OttoVersandBeenden(IntPtr versand)
    {
        return _ottoNativeBindings.OttoVersandBeenden(versand);
    }

    public OttoStatusCode OttoEmpfangBeginnen(IntPtr instance, string objectUuid, IntPtr certificateHandle, string developerId, out IntPtr downloadHandle)
    {
        return _ottoNativeBindings.OttoEmpfangBeginnen(instance, objectUuid, certificateHandle, developerId, out downloadHandle);
    }

    public OttoStatusCode OttoEmpfangFortsetzen(IntPtr empfang, IntPtr datenBlock)
    {
        return _ottoNativeBindings.OttoEmpfangFortsetzen(empfang, datenBlock);
    }

    /// <summary>
    /// Unlike most forwarding methods, this one and OttoRueckgabepufferInhalt return the native
    /// value directly instead of an OttoStatusCode, so there is no status to check.
    /// </summary>
    public ulong OttoRueckgabepufferGroesse(IntPtr rueckgabepuffer)
    {
        return _ottoNativeBindings.OttoRueckgabepufferGroesse(rueckgabepuffer);
    }

    public IntPtr OttoRueckgabepufferInhalt(IntPtr rueckgabepuffer)
    {
        return _ottoNativeBindings.OttoRueckgabepufferInhalt(rueckgabepuffer);
    }

    public OttoStatusCode OttoRueckgabepufferFreigeben(IntPtr rueckgabepuffer)
    {
        return _ottoNativeBindings.OttoRueckgabepufferFreigeben(rueckgabepuffer);
    }

    /// <summary>
    /// The only forwarding method that takes a certificate path and password plus a download handle
    /// as a string; all eight arguments go through unchanged.
    /// </summary>
    public OttoStatusCode OttoDatenAbholen(IntPtr instance, string objectUuid, uint size, string pathCertificate, string certificatePassword,
        string developerId, string downloadHandle, IntPtr contentHandle)
    {
        return _ottoNativeBindings.OttoDatenAbholen(instance, objectUuid, size, pathCertificate, certificatePassword, developerId, downloadHandle, contentHandle);
    }

    public OttoStatusCode OttoEmpfangBeenden(IntPtr empfang)
    {
        return _ottoNativeBindings.OttoEmpfangBeenden(empfang);
    }

    public OttoStatusCode OttoZertifikatSchliessen(IntPtr zertifikat)
    {
        return _ottoNativeBindings.OttoZertifikatSchliessen(zertifikat);
    }

    public OttoStatusCode OttoProxyKonfigurationSetzen(IntPtr instance, OttoProxyKonfiguration proxyKonfiguration)
    {
        return _ottoNativeBindings.OttoProxyKonfigurationSetzen(instance, proxyKonfiguration);
    }

    /// <summary>
    /// Returns a raw pointer for the given status code; reading what it points to is left to the
    /// caller.
    /// </summary>
    public IntPtr OttoHoleFehlertext(OttoStatusCode statuscode)
    {
        return _ottoNativeBindings.OttoHoleFehlertext(statuscode);
    }

    #endregion IOtto

    #region IDisposable

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Does work only for the first call with disposing true; a call with false returns without
    /// work. _disposed is set only after the bindings are disposed and cleared, so if their Dispose
    /// throws, a later call tries again.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        if (!disposing)
        {
            return;
        }

        // Reached only when the bindings are already gone; returning without setting _disposed
        // changes nothing, because every later call ends here too.
        if (_ottoNativeBindings is null)
        {
            return;
        }

        _ottoNativeBindings.Dispose();
        _ottoNativeBindings = null;
        _disposed = true;
    }

    #endregion IDisposable

    private static string PathToOtto
    {
        get { return Helper.GetElsterProgPath(); }
    }
}
