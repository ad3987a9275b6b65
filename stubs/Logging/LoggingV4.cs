// Stand-in for the vendor logging library VALVAVEL.Core.Diagnostics.LoggingV4 (NLog's shape):
// the logger is an NLog logger, so every call hands on to the NLog package.
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace VALVAVEL.Core.Diagnostics.LoggingV4
{
    public class Logger : NLog.Logger
    {
    }

    public static class LogManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger GetCurrentClassLogger()
        {
            var type = new StackFrame(1, false).GetMethod().DeclaringType;
            return (Logger)NLog.LogManager.GetLogger(type.FullName, typeof(Logger));
        }
    }
}
