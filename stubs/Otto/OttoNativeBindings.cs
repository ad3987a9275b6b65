// Stands in for the OTTO native library of the tax administration, in managed code. It keeps the
// instances, certificates (.pfx opened with their PIN), return buffers and downloads behind
// handles, writes otto.log into the given log folder, and downloads a data package by its object
// id from the ELSTER server stand-in (ElsterServer in stubs/Eric), block by block. Error texts come
// from fehlertexte.csv, as for the ERiC stand-in. Sending through OTTO is not supported.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Lannetra.Components.EricWrapper.NativeBindings;
using Lannetra.Components.OttoWrapper.NativeBindings.OttoTypes;

namespace Lannetra.Components.OttoWrapper.NativeBindings
{
    public class OttoNativeBindings : IOttoNativeBindings
    {
        private const int BlockSize = 1 << 20;

        /// <summary>Error texts are handed out as pointers that stay valid for the process.</summary>
        private static readonly Dictionary<OttoStatusCode, IntPtr> Texts = new Dictionary<OttoStatusCode, IntPtr>();
        private static IntPtr _version;
        private static long _lastHandle;

        private readonly string _libPath;
        private readonly Dictionary<IntPtr, object> _handles = new Dictionary<IntPtr, object>();

        public OttoNativeBindings(string libPath)
        {
            _libPath = libPath;
        }

        private class Instanz
        {
            public string LogFile;
            public OttoLogCallback Callback;
            public IntPtr Benutzerdaten;
        }

        private class Zertifikat
        {
            public X509Certificate2 Certificate;
        }

        private class Puffer
        {
            public IntPtr Inhalt;
            public ulong Groesse;
        }

        private class Empfang
        {
            public Instanz Instanz;
            public byte[] Daten;
            public int Position;
        }

        public OttoStatusCode OttoInstanzErzeugen(string logPfad, OttoLogCallback logCallback, IntPtr logCallbackBenutzerdaten, out IntPtr instanz)
        {
            instanz = IntPtr.Zero;
            if (string.IsNullOrEmpty(logPfad) || !Directory.Exists(logPfad))
            {
                return OttoStatusCode.BATPLUGIN_STATUS_CODE_API_CANNOT_OPEN_LOGFILE;
            }

            var created = new Instanz { LogFile = Path.Combine(logPfad, "otto.log"), Callback = logCallback, Benutzerdaten = logCallbackBenutzerdaten };
            instanz = Add(created);
            Log(created, "Instanz erzeugt");
            return OttoStatusCode.OTTO_OK;
        }

        public OttoStatusCode OttoInstanzFreigeben(IntPtr instanz)
        {
            var existing = Get<Instanz>(instanz);
            if (existing == null)
            {
                return OttoStatusCode.OTTO_UNGUELTIGES_HANDLE;
            }

            Log(existing, "Instanz freigegeben");
            return Remove(instanz);
        }

        /// <summary>
        /// Checks and takes the proxy ("host:port"); nothing goes over a network here.
        /// </summary>
        public OttoStatusCode OttoProxyKonfigurationSetzen(IntPtr instanz, OttoProxyKonfiguration proxyKonfiguration)
        {
            var existing = Get<Instanz>(instanz);
            if (existing == null)
            {
                return OttoStatusCode.OTTO_UNGUELTIGES_HANDLE;
            }

            int port;
            var parts = proxyKonfiguration?.url?.Split(':');
            if (parts == null || parts.Length != 2 || parts[0].Length == 0 || !int.TryParse(parts[1], out port)
                || (proxyKonfiguration.authentifizierungsMethode != null && proxyKonfiguration.authentifizierungsMethode != "Any"))
            {
                return OttoStatusCode.BATPLUGIN_STATUS_CODE_API_INVALID_PROXY_CONFIGURATION;
            }

            Log(existing, "Proxy " + proxyKonfiguration.url);
            return OttoStatusCode.OTTO_OK;
        }

        public OttoStatusCode OttoZertifikatOeffnen(IntPtr instanz, string zertifikatsPfad, string zertifikatsPasswort, out IntPtr zertifikat)
        {
            zertifikat = IntPtr.Zero;
            if (Get<Instanz>(instanz) == null)
            {
                return OttoStatusCode.OTTO_UNGUELTIGES_HANDLE;
            }

            if (string.IsNullOrEmpty(zertifikatsPfad) || !File.Exists(zertifikatsPfad))
            {
                return OttoStatusCode.BATPLUGIN_STATUS_CODE_API_CERTIFICATE_NOT_FOUND;
            }

            var data = File.ReadAllBytes(zertifikatsPfad);
            try
            {
                zertifikat = Add(new Zertifikat { Certificate = new X509Certificate2(data, zertifikatsPasswort ?? string.Empty) });
                return OttoStatusCode.OTTO_OK;
            }
            catch (CryptographicException)
            {
                // A DER structure that does not open has a wrong PIN; anything else is no PKCS#12 file.
                return data.Length > 0 && data[0] == 0x30
                    ? OttoStatusCode.BATPLUGIN_STATUS_CODE_API_WRONG_CERTIFICATE_PASSWORD
                    : OttoStatusCode.BATPLUGIN_STATUS_CODE_API_INVALID_CERTIFICATE;
            }
        }

        public OttoStatusCode OttoZertifikatSchliessen(IntPtr zertifikat)
        {
            return Get<Zertifikat>(zertifikat) == null ? OttoStatusCode.OTTO_UNGUELTIGES_HANDLE : Remove(zertifikat);
        }

        public OttoStatusCode OttoRueckgabepufferErzeugen(IntPtr instanz, out IntPtr rueckgabepuffer)
        {
            rueckgabepuffer = Get<Instanz>(instanz) == null ? IntPtr.Zero : Add(new Puffer());
            return rueckgabepuffer == IntPtr.Zero ? OttoStatusCode.OTTO_UNGUELTIGES_HANDLE : OttoStatusCode.OTTO_OK;
        }

        public ulong OttoRueckgabepufferGroesse(IntPtr rueckgabepuffer)
        {
            return Get<Puffer>(rueckgabepuffer)?.Groesse ?? 0;
        }

        public IntPtr OttoRueckgabepufferInhalt(IntPtr rueckgabepuffer)
        {
            return Get<Puffer>(rueckgabepuffer)?.Inhalt ?? IntPtr.Zero;
        }

        public OttoStatusCode OttoRueckgabepufferFreigeben(IntPtr rueckgabepuffer)
        {
            var puffer = Get<Puffer>(rueckgabepuffer);
            if (puffer == null)
            {
                return OttoStatusCode.OTTO_UNGUELTIGES_HANDLE;
            }

            Fill(puffer, null, 0, 0);
            return Remove(rueckgabepuffer);
        }

        /// <summary>
        /// Starts the download of the data package with the object id that the ELSTER server
        /// stand-in provided for this certificate.
        /// </summary>
        public OttoStatusCode OttoEmpfangBeginnen(IntPtr instanz, string objektId, IntPtr zertifikat, string herstellerId, out IntPtr empfang)
        {
            empfang = IntPtr.Zero;
            var existing = Get<Instanz>(instanz);
            var certificate = Get<Zertifikat>(zertifikat);
            if (existing == null || certificate == null)
            {
                return OttoStatusCode.OTTO_UNGUELTIGES_HANDLE;
            }

            if (string.IsNullOrEmpty(objektId) || string.IsNullOrEmpty(herstellerId))
            {
                return OttoStatusCode.OTTO_UNGUELTIGER_PARAMETER;
            }

            var data = ElsterServer.ReadPackage(objektId, certificate.Certificate.Thumbprint);
            Log(existing, "Empfang " + objektId + (data == null ? ": nicht gefunden" : ": " + data.Length + " Bytes"));
            if (data == null)
            {
                return OttoStatusCode.OTTO_TRANSFER_NOT_FOUND;
            }

            empfang = Add(new Empfang { Instanz = existing, Daten = data });
            return OttoStatusCode.OTTO_OK;
        }

        /// <summary>
        /// Puts the next block of the download into the buffer; an empty buffer ends the download.
        /// </summary>
        public OttoStatusCode OttoEmpfangFortsetzen(IntPtr empfang, IntPtr datenBlock)
        {
            var download = Get<Empfang>(empfang);
            var puffer = Get<Puffer>(datenBlock);
            if (download == null || puffer == null)
            {
                return OttoStatusCode.OTTO_UNGUELTIGES_HANDLE;
            }

            var length = Math.Min(BlockSize, download.Daten.Length - download.Position);
            Fill(puffer, download.Daten, download.Position, length);
            download.Position += length;
            return OttoStatusCode.OTTO_OK;
        }

        public OttoStatusCode OttoEmpfangBeenden(IntPtr empfang)
        {
            var download = Get<Empfang>(empfang);
            if (download == null)
            {
                return OttoStatusCode.OTTO_UNGUELTIGES_HANDLE;
            }

            Log(download.Instanz, "Empfang beendet");
            return Remove(empfang);
        }

        public IntPtr OttoHoleFehlertext(OttoStatusCode statuscode)
        {
            lock (Texts)
            {
                IntPtr text;
                if (!Texts.TryGetValue(statuscode, out text))
                {
                    var found = EricNativeBindings.Fehlertext(_libPath, (int)statuscode);
                    text = found == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(found);
                    Texts[statuscode] = text;
                }

                return text;
            }
        }

        public OttoStatusCode OttoVersion(ref IntPtr version)
        {
            if (_version == IntPtr.Zero)
            {
                _version = Marshal.StringToHGlobalAnsi("2.5.8");
            }

            version = _version;
            return OttoStatusCode.OTTO_OK;
        }

        public OttoStatusCode OttoPruefsummeErzeugen(IntPtr instanz, out IntPtr pruefsumme)
        {
            pruefsumme = IntPtr.Zero;
            return OttoStatusCode.OTTO_FUNKTION_NICHT_UNTERSTUETZT;
        }

        public OttoStatusCode OttoVersandBeginnen(IntPtr instanz, IntPtr signiertePruefsumme, string herstellerId, out IntPtr versand)
        {
            versand = IntPtr.Zero;
            return OttoStatusCode.OTTO_FUNKTION_NICHT_UNTERSTUETZT;
        }

        public OttoStatusCode OttoVersandFortsetzen(IntPtr versand, IntPtr datenBlock, ulong datenBlockGroesse)
        {
            return OttoStatusCode.OTTO_FUNKTION_NICHT_UNTERSTUETZT;
        }

        public OttoStatusCode OttoVersandAbschliessen(IntPtr versand, out IntPtr objektId)
        {
            objektId = IntPtr.Zero;
            return OttoStatusCode.OTTO_FUNKTION_NICHT_UNTERSTUETZT;
        }

        public OttoStatusCode OttoVersandBeenden(IntPtr versand)
        {
            return OttoStatusCode.OTTO_FUNKTION_NICHT_UNTERSTUETZT;
        }

        public OttoStatusCode OttoDatenAbholen(IntPtr instanz, string objektId, uint groesse, string zertifikatsPfad, string zertifikatsPasswort,
            string herstellerId, string abholzertifikat, IntPtr abholDaten)
        {
            return OttoStatusCode.OTTO_FUNKTION_NICHT_UNTERSTUETZT;
        }

        public void Dispose()
        {
            lock (_handles)
            {
                foreach (var puffer in _handles.Values.OfType<Puffer>())
                {
                    Fill(puffer, null, 0, 0);
                }

                _handles.Clear();
            }
        }

        private static void Fill(Puffer puffer, byte[] data, int offset, int length)
        {
            if (puffer.Inhalt != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(puffer.Inhalt);
                puffer.Inhalt = IntPtr.Zero;
            }

            puffer.Groesse = (ulong)length;
            if (length > 0)
            {
                puffer.Inhalt = Marshal.AllocHGlobal(length);
                Marshal.Copy(data, offset, puffer.Inhalt, length);
            }
        }

        private IntPtr Add(object value)
        {
            var handle = new IntPtr(Interlocked.Increment(ref _lastHandle));
            lock (_handles)
            {
                _handles[handle] = value;
            }

            return handle;
        }

        private T Get<T>(IntPtr handle) where T : class
        {
            lock (_handles)
            {
                object value;
                return _handles.TryGetValue(handle, out value) ? value as T : null;
            }
        }

        private OttoStatusCode Remove(IntPtr handle)
        {
            lock (_handles)
            {
                return _handles.Remove(handle) ? OttoStatusCode.OTTO_OK : OttoStatusCode.OTTO_UNGUELTIGES_HANDLE;
            }
        }

        private static void Log(Instanz instanz, string text)
        {
            var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            File.AppendAllText(instanz.LogFile, time + " " + text + Environment.NewLine);
            instanz.Callback?.Invoke(string.Empty, time, 0, text, instanz.Benutzerdaten);
        }
    }
}
