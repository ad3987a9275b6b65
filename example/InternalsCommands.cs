using System;
using System.Globalization;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterInternals;

namespace Elster.Example
{
    public static partial class Program
    {
        /// <summary>
        /// check-lock appId period taxType: asks the sending lock whether the application may send
        /// a filing of this tax type (an ElsterTaxType name, e.g. LohnsteuerAnmeldung or LStB) for
        /// the period; prints the result and the message the host would show.
        /// </summary>
        static int CheckLock(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: Example.exe check-lock <appId> <period> <taxType>");
                return 2;
            }
            var taxType = (ElsterTaxType)Enum.Parse(typeof(ElsterTaxType), args[2]);
            string message;
            var result = ElsterSendingLock.CheckLock(args[0], int.Parse(args[1], CultureInfo.InvariantCulture), taxType, out message);
            Console.WriteLine(result);
            if (message.Length > 0)
                Console.WriteLine(message);
            return result == ElsterSendingLock.LockResult.NoLock ? 0 : 1;
        }
    }
}
