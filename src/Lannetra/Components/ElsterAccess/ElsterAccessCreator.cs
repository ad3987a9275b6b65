using System;
using Lannetra.Components.EricWrapper;

namespace Lannetra.Components.ElsterAccess
{
    /// <summary>
    /// Creates the ERiC helpers over one EricFacade, which is disposed with the creator.
    /// </summary>
    public sealed class ElsterAccessCreator : IDisposable
    {
        private EricFacade _eric;

        public EricUtilities CreateEricUtilities()
        {
            return new EricUtilities(_eric ?? (_eric = new EricFacade()));
        }

        public void Dispose()
        {
            if (_eric != null)
            {
                _eric.Dispose();
                _eric = null;
            }
        }
    }
}
