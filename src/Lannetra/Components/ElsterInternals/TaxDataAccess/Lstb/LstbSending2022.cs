/*
 * Exposes a submission through ILstbSending by reading the raw string with a main provider and a
 * Storno provider. Each provider is given its own namespace, and unlike the V2009-based years both
 * namespaces here are year-specific versions.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
    internal class LstbSending2022 : ILstbSending
    {
        private readonly LstbSendingDataProviderV2016 _dataProvider;
        private readonly LstbStornoDataProviderV2016 _dataProviderStorno;

        internal LstbSending2022(string lstbSending)
        {
            this._dataProvider = new LstbSendingDataProviderV2016(lstbSending, "http://finkonsens.de/rms/elo/lstb/v202201");
            this._dataProviderStorno = new LstbStornoDataProviderV2016(lstbSending, "http://finkonsens.de/rms/elo/lstbstorno/v2");
        }

        public IEnumerable<LstbEmployee> Employees 
        { 
            get
            {
                // Lazy concatenation that yields main-provider entries first and Storno entries
                // after them.
                return this._dataProvider.Employees.Concat(this._dataProviderStorno.Employees);
            }
        }

        public string TransferTicket
        {
            get
            {
                // Only the main provider supplies the ticket; the Storno provider is not involved.
                return this._dataProvider.TransferTicket;
            }
        }
    }
}
