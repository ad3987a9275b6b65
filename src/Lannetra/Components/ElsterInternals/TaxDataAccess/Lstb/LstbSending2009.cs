/*
 * Adapts a raw submission string to ILstbSending by handing it, together with this year's schema
 * namespace, to a LstbSendingDataProviderV2009 and forwarding Employees and TransferTicket to it
 * unchanged.
 */
using System.Collections.Generic;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
    internal class LstbSending2009 : ILstbSending
    {
        private readonly LstbSendingDataProviderV2009 _dataProvider;

        internal LstbSending2009(string lstbSending)
        {
            // Only the namespace argument is year-specific; every property forwards to this single
            // provider.
            this._dataProvider = new LstbSendingDataProviderV2009(lstbSending, "http://www.elsterlohn.de/2009-01/XMLSchema");
        }

        public IEnumerable<LstbEmployee> Employees 
        { 
            get
            {
                return this._dataProvider.Employees;
            }
        }

        public string TransferTicket
        {
            get
            {
                return this._dataProvider.TransferTicket;
            }
        }
    }
}
