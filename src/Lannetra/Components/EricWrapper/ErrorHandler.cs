/*
 * Turns ERiC return codes into exceptions that callers either throw or only log. Every public
 * overload funnels into HandleError. HandleError fetches the ERiC text for the code, chooses an
 * exception type by code, and logs a warning naming the calling method, then logs the exception;
 * Ok yields null and logs nothing. ThrowIfError throws what HandleError returns, and LogIfError
 * discards it. Depending on the code, server answer XML is parsed into transfer and header errors,
 * or result XML into plausibility errors, through ERiC and SerializationService.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
using Lannetra.Components.EricWrapper.EricTypes;
using Lannetra.Components.EricWrapper.EricTypes.EricBearbeiteVorgang;
using Lannetra.Components.EricWrapper.EricTypes.EricGetErrormessagesFromXMLAnswer;
using Lannetra.Components.EricWrapper.NativeBindings;
using Lannetra.Components.EricWrapper.NativeBindings.EricTypes;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.EricWrapper
{
    internal static class ErrorHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs the call, then handles its code with an empty message and an empty subcode.
        /// </summary>
        public static void LogIfError(Func<EricFehlerCode> call, IEricNativeBindings eric)
        {
            var returnCode = call();
            LogIfError(eric, returnCode, string.Empty);
        }

        /// <summary>
        /// The string in the tuple is passed on as the message, not as the subcode.
        /// </summary>
        public static void LogIfError(Func<Tuple<EricFehlerCode, String>> call, IEricNativeBindings eric)
        {
            var result = call();
            LogIfError(eric, result.Item1, result.Item2);
        }

        public static void LogIfError(IEricNativeBindings eric, EricFehlerCode returnCode)
        {
            LogIfError(eric, returnCode, string.Empty, null);
        }

        public static void LogIfError(IEricNativeBindings eric, EricFehlerCode returnCode, String message)
        {
            LogIfError(eric, returnCode, string.Empty, message);
        }

        public static void LogIfError(IEricNativeBindings eric, EricFehlerCode errorCode, String subCode, String message)
        {
            LogIfError(eric, errorCode, subCode, null, null, message);
        }

        public static void LogIfError(IEricNativeBindings eric, EricFehlerCode errorCode, String subCode, String resultXml, String serverAnswerXml)
        {
            LogIfError(eric, errorCode, subCode, resultXml, serverAnswerXml, null);
        }

        /// <summary>
        /// The exception built here is logged and then dropped, so the caller carries on whatever
        /// the code was.
        /// </summary>
        public static void LogIfError(IEricNativeBindings eric, EricFehlerCode errorCode, string subCode, string resultXml, string serverAnswerXml, string message)
        {
            HandleError(eric, errorCode, subCode, resultXml, serverAnswerXml, message);
        }

        public static void ThrowIfError(Func<EricFehlerCode> call, IEricNativeBindings eric)
        {
            var returnCode = call();
            ThrowIfError(eric, returnCode, string.Empty);
        }

        /// <summary>
        /// As with the LogIfError counterpart, the tuple's string becomes the message of the thrown
        /// exception.
        /// </summary>
        public static void ThrowIfError(Func<Tuple<EricFehlerCode, String>> call, IEricNativeBindings eric)
        {
            var result = call();
            ThrowIfError(eric, result.Item1, result.Item2);
        }

        public static void ThrowIfError(IEricNativeBindings eric, EricFehlerCode returnCode)
        {
            ThrowIfError(eric, returnCode, string.Empty, null);
        }

        public static void ThrowIfError(IEricNativeBindings eric, EricFehlerCode returnCode, String message)
        {
            ThrowIfError(eric, returnCode, string.Empty, message);
        }

        public static void ThrowIfError(IEricNativeBindings eric, EricFehlerCode errorCode, String subCode, String message)
        {
            ThrowIfError(eric, errorCode, subCode, null, null, message);
        }

        public static void ThrowIfError(IEricNativeBindings eric, EricFehlerCode errorCode, String subCode, String resultXml, String serverAnswerXml)
        {
            ThrowIfError(eric, errorCode, subCode, resultXml, serverAnswerXml, null);
        }

        public static void ThrowIfError(IEricNativeBindings eric, EricFehlerCode errorCode, string subCode, string resultXml, string serverAnswerXml, string message)
        {
            var exception = HandleError(eric, errorCode, subCode, resultXml, serverAnswerXml, message);
            if (exception != null)
            {
                throw exception;
            }
        }

        private static Exception HandleError(IEricNativeBindings eric, EricFehlerCode errorCode, string subCode, string resultXml, string serverAnswerXml, string message)
        {
            // The text is fetched before the switch, so EricHoleFehlerText is called even for Ok.
            // If that lookup fails, it only yields an empty string.
            var internalErrorText = GetErrorMessage(eric, errorCode);

            Exception exception;
            switch (errorCode)
            {
                case EricFehlerCode.Ok:
                    return null;

                case EricFehlerCode.Ok_CertificateNotValid:
                    // This case uses a fixed German text and ignores the caller's message.
                    exception = new CertificateNotValidException((Int32)errorCode, subCode, internalErrorText, "Das Zertifikat ist ungültig!");
                    break;
                case EricFehlerCode.Worn_NoCertificatePath: // 610201105
                case EricFehlerCode.Info_CertInfoNotAvailable:  // 610201126
                    // Both codes share one exception type that carries the caller's message.
                    exception = new CertificateNotConnectedException((Int32)errorCode, subCode, internalErrorText, message);
                    break;

                case EricFehlerCode.Ok_SendeErrorCustomerMessage:
                case EricFehlerCode.Ok_SendeReportMessage:
                    if (subCode == "080015014") // The ELSTER server does not respond. This can be the result of a temporary problem. You should retry your request later.
                    {
                        // Both branches attach the errors parsed from serverAnswerXml; only the
                        // exception type depends on the subcode.
                        exception = new TransmissionException((Int32)errorCode, subCode, internalErrorText, CreateXmlDataError(eric, serverAnswerXml), message);
                    }
                    else
                    {
                        exception = new XmlDataException((Int32)errorCode, subCode, internalErrorText, CreateXmlDataError(eric, serverAnswerXml), message);
                    }
                    break;

                case EricFehlerCode.Ok_KeineAntworten:
                    // Plausibility errors come from resultXml, not from the server answer.
                    exception = new PlausibilityException((Int32)errorCode, subCode, internalErrorText, ExtractErrors(resultXml), message);
                    break;

                default:
                    // Any other code, including codes not named here, becomes a plain
                    // TransmissionException without XML details.
                    exception = new TransmissionException((Int32)errorCode, subCode, internalErrorText, message);
                    break;
            }

            // Reached only for non-Ok codes: one warning with the caller and the code, one with
            // the exception text.
            Log.Warn(GetStackTraceInfo(errorCode));
            Log.Warn(exception.ToString());
            return exception;
        }

        /// <summary>
        /// As an iterator, this deserializes resultXml only when the returned sequence is
        /// enumerated, not when the exception is built. It deserializes again on each new
        /// enumeration.
        /// </summary>
        private static IEnumerable<PlausibilityError> ExtractErrors(String resultXml)
        {
            var antwort = (EricBearbeiteVorgang)SerializationService.Deserialize(resultXml, typeof(EricBearbeiteVorgang));
            foreach (var fehlerRegelpruefung in antwort.Items)
            {
                yield return ToEricPlausibilityError(fehlerRegelpruefung);
            }
        }

        private static PlausibilityError ToEricPlausibilityError(FehlerRegelpruefungTyp fehlerRegelpruefung)
        {
            // A null item maps to a null entry instead of being skipped.
            if (fehlerRegelpruefung == null)
            {
                return null;
            }

            return new PlausibilityError()
            {
                NutzdatenTicket = fehlerRegelpruefung.Nutzdatenticket,
                ErrorCode = fehlerRegelpruefung.FachlicheFehlerId,
                ErrorMessage = fehlerRegelpruefung.Text,
                ViolatedRule = fehlerRegelpruefung.RegelName
            };
        }

        private static IXmlDataError CreateXmlDataError(IEricNativeBindings eric, String serverAnswerXml)
        {
            string transferTicket, transferHeaderErrorCode, transferHeaderErrorMessage, getErrorMessagesFromXmlAnswerRes;
            // The out parameters and the result XML come from ERiC; they are only parsed when its
            // return code is Ok.
            var getErrorMessagesReturnCode = eric.EricGetErrorMessagesFromXmlAnswer(serverAnswerXml, out transferTicket, out transferHeaderErrorCode, out transferHeaderErrorMessage, out getErrorMessagesFromXmlAnswerRes);
            FehlerTyp[] fehlerList = null;
            // A failed call or an empty result XML is only logged. An XmlDataError is still
            // returned, with whatever the out parameters hold and no header errors.
            if (getErrorMessagesReturnCode != EricFehlerCode.Ok || String.IsNullOrEmpty(getErrorMessagesFromXmlAnswerRes))
            {
                Log.Warn(CultureInfo.InvariantCulture, "EricGetErrorMessagesFromXmlAnswer returned {0}: could not extract error messages from server answer", getErrorMessagesReturnCode);
            }
            else
            {
                var answer = (EricGetErrormessagesFromXMLAnswer)SerializationService.Deserialize(getErrorMessagesFromXmlAnswerRes, typeof(EricGetErrormessagesFromXMLAnswer));
                fehlerList = answer.Fehler;
            }
            // A missing Fehler list, or none extracted, yields an empty sequence rather than null.
            var nutzdatenHeaderErrors = (fehlerList ?? Enumerable.Empty<FehlerTyp>()).Select(e => new XmlDataError.NutzdatenHeaderError() { ErrorCode = e.Code, ErrorMessage = e.Meldung } );

            // NutzdatenHeaderErrors is a lazy query over fehlerList, so its entries are created
            // anew each time it is enumerated.
            return new XmlDataError()
            {
                TransferTicket = transferTicket,
                TransferHeaderErrorCode = transferHeaderErrorCode,
                TransferHeaderErrorMessage = transferHeaderErrorMessage,
                NutzdatenHeaderErrors = nutzdatenHeaderErrors.Cast<INutzdatenHeaderError>()
            };
        }

        /// <summary>
        /// Returns the ERiC text for the code, or an empty string plus a warning when the lookup
        /// itself fails.
        /// </summary>
        private static String GetErrorMessage(IEricNativeBindings eric, EricFehlerCode errorCode)
        {
            String internalErrorText;

            var holeFehlerTextReturnCode = eric.EricHoleFehlerText(errorCode, out internalErrorText);
            if (holeFehlerTextReturnCode == EricFehlerCode.Ok)
            {
                return internalErrorText;
            }

            Log.Warn(CultureInfo.InvariantCulture, "EricHoleFehlerText returned {0}: could not retreive ERiC error message for {1}", holeFehlerTextReturnCode, errorCode);
            return String.Empty;
        }

        private static String GetStackTraceInfo(EricFehlerCode errorCode)
        {
            var caller = ExtractCaller();
            // Without a caller the result is null, and that null is passed on to Log.Warn as is.
            if (caller == null)
            {
                return null;
            }

            var callerClass = caller.DeclaringType;
            var callerClassName = callerClass != null ? callerClass.FullName : null;

            // The caller appears as its MethodBase text, i.e. its signature. callerClassName is
            // null for a method without a declaring type.
            return string.Format(CultureInfo.InvariantCulture, "ERiC error code {0} while executing \"{1}\" in \"{2}\"", errorCode, caller, callerClassName);
        }

        private static MethodBase ExtractCaller()
        {
            var stackTrace = new StackTrace();

            var stackFrames = stackTrace.GetFrames();
            if (stackFrames == null)
            {
                return null;
            }

            var methods = stackFrames.Select(stackFrame => stackFrame.GetMethod());
            // Frames run from the innermost call outward, so the first method not declared in
            // ErrorHandler is the code that called LogIfError or ThrowIfError. For the Func
            // overloads the wrapped call has already returned and is not on the stack.
            return methods.Where(method => method.DeclaringType != typeof(ErrorHandler)).FirstOrDefault();
        }
    }
}
