/*
 * Declares the calls into the OTTO native library. The instance from OttoInstanzErzeugen is passed
 * to most other calls. Sending goes through the versand handle from OttoVersandBeginnen, and
 * receiving goes through the empfang handle from OttoEmpfangBeginnen, each with its own continue
 * and end calls.
 */
using System;
using Lannetra.Components.OttoWrapper.NativeBindings.OttoTypes;

namespace Lannetra.Components.OttoWrapper.NativeBindings
{
    /// <summary>
    /// The functions of the OTTO library. Every IntPtr is a handle the library issues and
    /// releases; results come back in return buffers.
    /// </summary>
    public interface IOttoNativeBindings : IDisposable
    {
        OttoStatusCode OttoInstanzErzeugen(string logPfad, OttoLogCallback logCallback, IntPtr logCallbackBenutzerdaten, out IntPtr instanz);

        OttoStatusCode OttoInstanzFreigeben(IntPtr instanz);

        OttoStatusCode OttoProxyKonfigurationSetzen(IntPtr instanz, OttoProxyKonfiguration proxyKonfiguration);

        OttoStatusCode OttoZertifikatOeffnen(IntPtr instanz, string zertifikatsPfad, string zertifikatsPasswort, out IntPtr zertifikat);

        OttoStatusCode OttoZertifikatSchliessen(IntPtr zertifikat);

        OttoStatusCode OttoRueckgabepufferErzeugen(IntPtr instanz, out IntPtr rueckgabepuffer);

        /// <summary>
        /// A return buffer is read in two calls, its size in bytes and a pointer to its content.
        /// The caller copies the content before OttoRueckgabepufferFreigeben releases the buffer.
        /// </summary>
        ulong OttoRueckgabepufferGroesse(IntPtr rueckgabepuffer);

        IntPtr OttoRueckgabepufferInhalt(IntPtr rueckgabepuffer);

        OttoStatusCode OttoRueckgabepufferFreigeben(IntPtr rueckgabepuffer);

        OttoStatusCode OttoPruefsummeErzeugen(IntPtr instanz, out IntPtr pruefsumme);

        OttoStatusCode OttoVersandBeginnen(IntPtr instanz, IntPtr signiertePruefsumme, string herstellerId, out IntPtr versand);

        /// <summary>
        /// Each block is passed as a pointer plus its size in bytes.
        /// </summary>
        OttoStatusCode OttoVersandFortsetzen(IntPtr versand, IntPtr datenBlock, ulong datenBlockGroesse);

        OttoStatusCode OttoVersandAbschliessen(IntPtr versand, out IntPtr objektId);

        OttoStatusCode OttoVersandBeenden(IntPtr versand);

        OttoStatusCode OttoEmpfangBeginnen(IntPtr instanz, string objektId, IntPtr zertifikat, string herstellerId, out IntPtr empfang);

        OttoStatusCode OttoEmpfangFortsetzen(IntPtr empfang, IntPtr datenBlock);

        OttoStatusCode OttoEmpfangBeenden(IntPtr empfang);

        OttoStatusCode OttoDatenAbholen(IntPtr instanz, string objektId, uint groesse, string zertifikatsPfad, string zertifikatsPasswort,
            string herstellerId, string abholzertifikat, IntPtr abholDaten);

        /// <summary>
        /// Returns a raw pointer, not a managed string, so the caller marshals the text itself.
        /// </summary>
        IntPtr OttoHoleFehlertext(OttoStatusCode statuscode);

        OttoStatusCode OttoVersion(ref IntPtr version);
    }
}
