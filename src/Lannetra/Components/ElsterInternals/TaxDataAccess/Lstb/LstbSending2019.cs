/*
 * Presents a submission as ILstbSending by combining two providers over the same raw string. The
 * main one uses this year's schema namespace, and the other, a LstbStornoDataProviderV2016, uses
 * the Storno namespace.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
    internal class LstbSending2019 : ILstbSending
    {
        private readonly LstbSendingDataProviderV2016 _dataProvider;

        private readonly LstbStornoDataProviderV2016 _dataProviderStorno;

        internal LstbSending2019(string lstbSending)
        {
            this._dataProvider = new LstbSendingDataProviderV2016(lstbSending, "http://www.elsterlohn.de/2019-01/XMLSchema");
            _dataProviderStorno = new LstbStornoDataProviderV2016(lstbSending, "http://www.elsterlohn.de/LStBStornoV1/XMLSchema");
        }

        public IEnumerable<LstbEmployee> Employees 
        { 
            get
            {
                // Entries from the main provider precede the Storno entries, and Concat only pulls
                // from each provider once the result is enumerated.
                return this._dataProvider.Employees.Concat(this._dataProviderStorno.Employees);
            }
        }

        public string TransferTicket
        {
            get
            {
                // Taken from the main provider alone, so a submission's ticket does not depend on
                // its Storno part.
                return this._dataProvider.TransferTicket;
            }
        }
    }
}
