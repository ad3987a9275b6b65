using System;

namespace Lannetra.Components.EricWrapper.NativeBindings.EricTypes
{
    /// <summary>
    /// Crypto parameters: the certificate handle from EricGetHandleToCertificate and its PIN.
    /// </summary>
    public class EricVerschluesselungsParameter
    {
        public IntPtr ZertifikatHandle;
        public string Pin;
    }
}
