/*
 * Main reads the first argument as a command name and passes the remaining arguments to the
 * matching command method, whose return value becomes the process exit code. With no arguments it
 * prints a usage line and returns 2, and Install is not called. With any command name, known or
 * not, Install is called once before the switch. An unknown name also returns 2.
 */
using System;
using System.Linq;

namespace Elster.Example
{
    /// <summary>
    /// A short host: each command builds the host's inputs from files or the command line, calls
    /// one entry point of the components and prints what comes back.
    /// </summary>
    public static partial class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe <command> [arguments]");
                return 2;
            }
            Install();
            // This drops the command name, so "serials a.xml 42" gives rest ["a.xml", "42"]; each
            // command reads its own arguments from rest by position.
            var rest = args.Skip(1).ToArray();
            switch (args[0])
            {
                case "serials": return Serials(rest);
                case "install-serial": return InstallSerial(rest);
                case "update-info": return UpdateInfo(rest);
                case "check-lock": return CheckLock(rest);
                case "dasi": return Dasi(rest);
                case "dasi-certificate": return DasiCertificate(rest);
                case "bsview-load": return BsViewLoad(rest);
                case "bsview-filing": return BsViewFiling(rest);
                case "bsview-export": return BsViewExport(rest);
                case "elster-settings": return ElsterSettings(rest);
                case "send": return Send(rest);
                case "collect-lstb": return CollectLstb(rest);
                case "read": return Read(rest);
                case "query": return Query(rest);
                case "edit": return Edit(rest);
                case "elstam": return Elstam(rest);
                case "data-provider": return DataProvider(rest);
                case "certificate": return Certificate(rest);
                case "versions": return Versions(rest);
                case "tax-office": return TaxOffice(rest);
                case "db-update": return DbUpdate(rest);
                case "adaptor-setdata": return AdaptorSetData(rest);
                case "adaptor-setdatalist": return AdaptorSetDataList(rest);
                case "adaptor-elstam": return AdaptorElstam(rest);
                // The shown commands return 0 or 1, so the exit code 2 here and in the usage case
                // stays distinct from them.
                default:
                    Console.WriteLine("unknown command " + args[0]);
                    return 2;
            }
        }
    }
}
