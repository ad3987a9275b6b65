// Stand-in for the COM class registry as PdfGenerator reaches it (Marshal.GetTypeFromCLSID, then
// Activator.CreateInstance): Mono has no COM class registry and throws
// PlatformNotSupportedException there. Declared in the caller's namespace, so its
// `Marshal.GetTypeFromCLSID` resolves here: the CLSID is looked up among the COM-visible classes of
// this assembly, as registering the assembly for COM would have entered them; another CLSID goes on
// to the system's registry.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
    internal static class Marshal
    {
        public static Type GetTypeFromCLSID(Guid clsid)
        {
            var registered = typeof(Marshal).Assembly.GetTypes().FirstOrDefault(type =>
                type.IsClass && !type.IsAbstract && type.IsDefined(typeof(GuidAttribute), false) && type.GUID == clsid
                && type.GetCustomAttributes(typeof(ComVisibleAttribute), false).Cast<ComVisibleAttribute>().Any(a => a.Value));
            return registered ?? System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(clsid);
        }
    }
}
