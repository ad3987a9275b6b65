/*
 * Exposes a submission through ILstbSending by reading the same raw string with two providers. A
 * LstbSendingDataProviderV2016 uses this year's schema namespace, and a
 * LstbStornoDataProviderV2016 uses the Storno namespace. Employees merges both providers' entries,
 * while TransferTicket comes from the main provider alone.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
    internal class LstbSending2016 : ILstbSending
    {
        private readonly LstbSendingDataProviderV2016 _dataProvider;

        private readonly LstbStornoDataProviderV2016 _dataProviderStorno;

        internal LstbSending2016(string lstbSending)
        {
            _dataProvider = new LstbSendingDataProviderV2016(lstbSending, "http://www.elsterlohn.de/2016-01/XMLSchema");
            _dataProviderStorno = new LstbStornoDataProviderV2016(lstbSending, "http://www.elsterlohn.de/LStBStornoV1/XMLSchema");
        }

        public IEnumerable<LstbEmployee> Employees 
        { 
            get
            {
                // Concat is lazy, so both providers are enumerated only when the result is,
                // regular entries first and Storno entries after them.
                return this._dataProvider.Employees.Concat(this._dataProviderStorno.Employees);
            }
        }

        public string TransferTicket
        {
            get
            {
                // The Storno provider is not consulted for the ticket.
                return this._dataProvider.TransferTicket;
            }
        }
    }
}
