using System;
using System.Globalization;
using System.Xml.Linq;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.Elster.LstbStateChecker
{
    /// <summary>
    /// Looks through the stored LStB filings for a status that does not match the protocol
    /// fetched for them and puts it right, before new wage tax filings are sent.
    /// </summary>
    public class LstbStateChecker
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private IDataServer _dataServer;

        public void Init(IDataServer dataServer)
        {
            _dataServer = dataServer;
        }

        /// <summary>
        /// A corrupted protocol marks its filing rejected; a valid one sets the status it reports.
        /// Filings without a protocol are left as they are.
        /// </summary>
        public void CheckTaxCases()
        {
            if (_dataServer == null)
                throw new InvalidOperationException("Init must be called first.");

            string guidXml;
            int count;
            _dataServer.GetGuidListWithTaxType(ElsterDbDeclarations.TaxType.Lstb, string.Empty, out guidXml, out count);
            if (count == 0 || string.IsNullOrEmpty(guidXml))
                return;

            foreach (var element in XElement.Parse(guidXml).Elements("GUID"))
            {
                var taxCase = new Guid(element.Value);
                string protocol;
                _dataServer.GetField(taxCase.ToString(), "Protocol", out protocol);
                if (string.IsNullOrEmpty(protocol))
                    continue;

                var repairer = LstbProtocolStateRepairer.Create(protocol);
                if (repairer.ProtocolIsCorrupted)
                {
                    Log.Info(CultureInfo.InvariantCulture, "LStB {0}: protocol corrupted, status set to Rejected", taxCase);
                    repairer.RepairDatabaseState(_dataServer, taxCase, ElsterDbDeclarations.StatusIDs.Rejected);
                }
                else if (repairer.ProtocolIsGivenAndValid && repairer.DatabaseStateIsCorrupted(_dataServer, taxCase))
                {
                    Log.Info(CultureInfo.InvariantCulture, "LStB {0}: status set to {1} as its protocol says", taxCase, repairer.ProtocolState);
                    repairer.RepairDatabaseState(_dataServer, taxCase, repairer.ProtocolState);
                }
            }
        }
    }
}
