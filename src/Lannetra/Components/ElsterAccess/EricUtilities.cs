using Lannetra.Components.EricWrapper;

namespace Lannetra.Components.ElsterAccess
{
    /// <summary>
    /// The ERiC versions as EricFacade reads them from the library.
    /// </summary>
    public class EricUtilities
    {
        private readonly EricFacade _eric;

        internal EricUtilities(EricFacade eric)
        {
            _eric = eric;
        }

        /// <summary>Product version as major.minor.</summary>
        public string GetEricVersion()
        {
            return _eric.Version.ToString(2);
        }

        /// <summary>File version of the ERiC API library, all parts.</summary>
        public string GetEricFileVersion()
        {
            return _eric.FileVersion.ToString();
        }
    }
}
