/*
 * Wraps a raw submission string as ILstbSending by delegating both properties to a
 * LstbSendingDataProviderV2009 that is set up with this year's schema namespace.
 */
using System.Collections.Generic;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
    internal class LstbSending2014 : ILstbSending
    {
        private readonly LstbSendingDataProviderV2009 _dataProvider;

        internal LstbSending2014(string lstbSending)
        {
            // The provider is created once per instance; the properties add no filtering, ordering
            // or caching of their own.
            this._dataProvider = new LstbSendingDataProviderV2009(lstbSending, "http://www.elsterlohn.de/2014-01/XMLSchema");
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
