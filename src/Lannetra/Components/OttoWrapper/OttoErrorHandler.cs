using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
using Lannetra.Components.OttoWrapper.NativeBindings.OttoTypes;

using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.OttoWrapper;

/// <summary>
/// Every overload funnels into OttoHandleError, so LogIfError and ThrowIfError log the same two
/// warnings and differ only in whether the built TransmissionException is thrown.
/// </summary>
public static class OttoErrorHandler
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public static void LogIfError(Func<OttoStatusCode> call)
    {
        // The delegate runs exactly once here; its status code is checked with an empty subCode
        // and a null message.
        LogIfError(call(), string.Empty);
    }

    public static void LogIfError(Func<Tuple<OttoStatusCode, string>> call)
    {
        var states = call();
        // Item1 is the status code and Item2 is passed as the message, not as the subCode.
        LogIfError(states.Item1, states.Item2);
    }

    public static void LogIfError(OttoStatusCode returnCode)
    {
        LogIfError(returnCode, string.Empty, null);
    }

    public static void LogIfError(OttoStatusCode returnCode, string message)
    {
        LogIfError(returnCode, string.Empty, message);
    }

    public static void LogIfError(OttoStatusCode errorCode, string subCode, string message)
    {
        LogIfError(errorCode, subCode, null, null, message);
    }

    public static void LogIfError(OttoStatusCode errorCode, string subCode, string resultXml, string serverAnswerXml)
    {
        LogIfError(errorCode, subCode, resultXml, serverAnswerXml, null);
    }

    /// <summary>
    /// Überprüft, ob ein Otto Aufruf fehlerfrei verlaufen ist und schreibt im Fehlerfall ein Eintrag in das Protokoll.
    /// </summary>
    /// <param name="errorCode">enum OttoStatus Rückgabewert vom Otto Aufruf</param>
    /// <param name="subCode">gibt an bei welchen Aufrufparameter der Otto Fehler aufgetreten ist</param>
    /// <param name="resultXml">Rückgabedaten des Otto Aufrufs</param>
    /// <param name="serverAnswerXml">sofern Parameter es unterstützen beschreibt eine String Variable die response vom Server, z.B. die Antwort auf eine ElsterAnmeldung</param>
    /// <param name="message">ein Text, der vom aufrufenden Code definiert wurde</param>
    public static void LogIfError(OttoStatusCode errorCode, string subCode, string resultXml, string serverAnswerXml, string message)
    {
        OttoHandleError(errorCode, subCode, resultXml, serverAnswerXml, message);
    }

    public static void ThrowIfError(Func<OttoStatusCode> call)
    {
        ThrowIfError(call(), string.Empty);
    }

    public static void ThrowIfError(Func<Tuple<OttoStatusCode, string>> call)
    {
        var states = call();
        ThrowIfError(states.Item1, states.Item2);
    }

    public static void ThrowIfError(OttoStatusCode returnCode)
    {
        ThrowIfError(returnCode, string.Empty, null);
    }

    public static void ThrowIfError(OttoStatusCode returnCode, string message)
    {
        ThrowIfError(returnCode, string.Empty, message);
    }

    public static void ThrowIfError(OttoStatusCode errorCode, string subCode, string message)
    {
        ThrowIfError(errorCode, subCode, null, null, message);
    }

    public static void ThrowIfError(OttoStatusCode errorCode, string subCode, string resultXml, string serverAnswerXml)
    {
        ThrowIfError(errorCode, subCode, resultXml, serverAnswerXml, null);
    }

    /// <summary>
    /// Überprüft, ob ein Otto Aufruf fehlerfrei verlaufen ist und schreibt im Fehlerfall ein Eintrag in das Protokoll.
    /// </summary>
    /// <param name="errorCode">enum OttoStatus Rückgabewert vom Otto Aufruf</param>
    /// <param name="subCode">gibt an bei welchen Aufrufparameter der Otto Fehler aufgetreten ist</param>
    /// <param name="resultXml">Rückgabedaten des Otto Aufrufs</param>
    /// <param name="serverAnswerXml">sofern Parameter es unterstützen beschreibt eine String Variable die response vom Server, z.B. die Antwort auf eine ElsterAnmeldung</param>
    /// <param name="message">ein Text, der vom aufrufenden Code definiert wurde</param>
    /// <exception cref="TransmissionException">wird geworfen, wenn errorCode nicht fehlerfrei ist</exception>
    public static void ThrowIfError(OttoStatusCode errorCode, string subCode, string resultXml, string serverAnswerXml, string message)
    {
        var exceptionToThrow = OttoHandleError(errorCode, subCode, resultXml, serverAnswerXml, message);
        if (exceptionToThrow is not null)
        {
            throw exceptionToThrow;
        }
    }

    /// <summary>
    /// Returns null for Fehlerfrei without logging; for any other code it logs and returns the
    /// exception, leaving the choice to throw to the caller.
    /// </summary>
    private static Exception OttoHandleError(OttoStatusCode errorCode, string subCode, string resultXml, string serverAnswerXml, string message)
    {
        // Kein Otto Fehler --> keine Exceptions werfen und nicht loggen
        if (errorCode == OttoStatusCode.Fehlerfrei)
        {
            return null;
        }

        // The caller's message is used for both text arguments, and a null message is passed
        // through unchanged.
        var exceptionToThrow = new TransmissionException((int) errorCode, subCode, message, message);

        // GetStackTraceInfo may return null when no caller frame is found, so this warning can
        // carry a null text.
        Log.Warn(GetStackTraceInfo(errorCode));
        Log.Warn(exceptionToThrow.ToString());

        return exceptionToThrow;
    }

    private static string GetStackTraceInfo(OttoStatusCode errorCode)
    {
        var caller = ExtractCaller();
        if (caller is null)
        {
            return null;
        }

        // the name of the class the Otto method is called from
        var callingClassNameOrNull = caller.DeclaringType?.FullName;

        // The first placeholder prints the enum name of the code, the second the caller method
        // signature, and the third its declaring type or an empty value.
        return string.Format(CultureInfo.InvariantCulture, "Otto error code {0} while executing \"{1}\" in \"{2}\"", errorCode, caller, callingClassNameOrNull);
    }

    private static System.Reflection.MethodBase ExtractCaller()
    {
        var stackFrames = new StackTrace().GetFrames();
        if (stackFrames is null)
        {
            return null;
        }

        // Skips every frame declared in this class, so the first remaining frame is the code that
        // called LogIfError or ThrowIfError, whichever overload it used.
        return stackFrames
            .Select(stackFrame => stackFrame.GetMethod())
            .Where(method => method.DeclaringType != typeof(OttoErrorHandler))
            .FirstOrDefault();
    }
}
