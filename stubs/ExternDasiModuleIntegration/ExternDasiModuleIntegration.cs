// Stands in for the host's module integration library Lannetra.Common.ExternDasiModuleIntegration,
// which registers an external backup (DASI) module under a COM component category when regasm
// runs. COM registration is the COM host's business; no COM host runs here, so this stand-in only
// carries the category id and registers nothing.
using System;

namespace Lannetra.Common.ExternDasiModuleIntegration
{
    /// <summary>
    /// The COM component category a module class is registered under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CatidAttribute : Attribute
    {
        public CatidAttribute(string catid)
        {
            Catid = catid;
        }

        public string Catid { get; private set; }
    }

    /// <summary>
    /// Registration of a module class under the category of its <see cref="CatidAttribute"/>.
    /// </summary>
    public static class COMWithCatid
    {
        public static void RegisterModule(Type type)
        {
        }

        public static void UnregisterModule(Type type)
        {
        }
    }
}
