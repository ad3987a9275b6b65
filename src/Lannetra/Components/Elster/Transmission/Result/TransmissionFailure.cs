/*
 * Describes a failed transmission and renders it as result XML for display. The protected
 * constructor enriches the raw code, subcode and message with an explanation, a workaround and
 * additional text fetched through ElsterServiceProvider, and records whether such details were
 * found. GetResultXml then builds the text lines. With details, it writes the explanation or the
 * module's message, then the workaround, then possibly the module's message. Without details, it
 * writes only the module's message. An error number line always comes last.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Lannetra.Components.Elster.Transmission.Provider;
using Lannetra.Components.Elster.TransmissionInterfaces;
using ElsterVersion = Lannetra.Components.ElsterUtilities.ElsterVersion;

namespace Lannetra.Components.Elster.Transmission.Result
{
    public class TransmissionFailure : ITransmissionFailure
    {
        /// <summary>
        /// This public constructor sets only ElsterInfo. It leaves the code, message and details
        /// null and InfoIsGiven false.
        /// </summary>
        public TransmissionFailure(string elsterInfo)
        {
            ElsterInfo = elsterInfo;
        }

        public static TransmissionFailure Create(
            string errorCode, string errorSubcode, string errorMessage, string materialNumber)
        {
            return Create(errorCode, errorSubcode, errorMessage, materialNumber, false);
        }

        public static TransmissionFailure Create(
            string errorCode, string errorSubcode, string errorMessage, string materialNumber, bool isRepeatable)
        {
            // IsRepeatable is set after the constructor has run, overriding the false the
            // constructor assigns.
            return new TransmissionFailure(errorCode, errorSubcode, errorMessage, materialNumber)
            {
                IsRepeatable = isRepeatable
            };
        }

        protected TransmissionFailure(
            string errorCode, string errorSubcode, string errorMessage, string materialNumber)
        {
            ErrorCode = errorCode;
            ErrorSubcode = errorSubcode;
            ErrorMessage = errorMessage;
            IsRepeatable = false;

            // Every failure built through this constructor runs this lookup (cached per key), so
            // subclasses such as PlausibilityFailure and XmlDataFailure get the same enrichment.
            var errorInfo = ElsterServiceProvider.GetErrorInfo(errorCode, errorSubcode);

            if (errorInfo != null)
            {
                Explanation = errorInfo.Explanation;
                Workaround = errorInfo.Workaround;
                AdditionalInfo = ApplyMaterialNumber(errorInfo.AdditionalInfo, materialNumber);
                // When ShowEricError is false, the module's raw message is kept out of the
                // rendered XML, even when no explanation exists.
                SuppressErrorMessage = !errorInfo.ShowEricError;
                InfoIsGiven = true;
            }
            else
            {
                InfoIsGiven = false;
            }
        }

        public bool WasSuccessful
        {
            get { return false; }
        }

        public string ElsterInfo { get; private set; }

        public bool IsRepeatable { get; private set; }

        public string ErrorCode { get; private set; }

        public string ErrorSubcode { get; private set; }

        public string ErrorMessage { get; private set; }

        public string Explanation { get; private set; }

        public string Workaround { get; private set; }

        public string AdditionalInfo { get; private set; }

        public bool SuppressErrorMessage { get; private set; }

        public bool InfoIsGiven { get; private set; }

        public string GetResultXml()
        {
            var moduleMessageNodes = new[]
            {
                new XElement("Line", "- Das Elstermodul der Finanzverwaltung meldet:"),
                new XElement("Line", "  " + ErrorMessage)
            };

            var attachedInfoNodes = new List<XElement>();

            if (InfoIsGiven)
            {
                attachedInfoNodes.Add(new XElement("Line", string.Empty));

                if (!string.IsNullOrEmpty(Explanation))
                {
                    attachedInfoNodes.Add(new XElement("Line", "- Ursache:"));
                    attachedInfoNodes.Add(new XElement("Line", "  " + Explanation));
                }
                else if (!SuppressErrorMessage)
                {
                    // Without an explanation, the module's message takes the place of the cause,
                    // unless it is suppressed.
                    attachedInfoNodes.Add(moduleMessageNodes[0]);
                    attachedInfoNodes.Add(moduleMessageNodes[1]);
                }

                if (!string.IsNullOrEmpty(Workaround))
                {
                    attachedInfoNodes.Add(new XElement("Line", "- Abhilfe:"));
                    attachedInfoNodes.Add(new XElement("Line", "  " + Workaround));
                }

                // When an explanation is present, the module's message follows the workaround
                // instead of coming first. Example: Explanation "E", Workaround "W", not
                // suppressed gives a blank line, the cause header, E, the remedy header, W, the
                // module header and the module message.
                if (!string.IsNullOrEmpty(Explanation) && !SuppressErrorMessage)
                {
                    attachedInfoNodes.Add(moduleMessageNodes[0]);
                    attachedInfoNodes.Add(moduleMessageNodes[1]);
                }
            }

            const string SubcodeInfo = "Subcode: {0}  ";
            // The subcode part ends in two spaces so that it sits between the error number and the
            // version. A null or empty subcode leaves it out.
            var subcodeInfoString = string.Format(CultureInfo.InvariantCulture, SubcodeInfo, ErrorSubcode);

            const string ErrorNumberLineFormat = "- Fehlernummer: {0}  {1}ElsterVersion: {2}";
            var errorNumberLine = string.Format(CultureInfo.InvariantCulture, ErrorNumberLineFormat,
                ErrorCode,
                string.IsNullOrEmpty(ErrorSubcode) ? string.Empty : subcodeInfoString,
                ElsterVersion.GetElsterVersion());

            var root =
                new XElement("Result",
                    new XElement("StatusTextLog",
                        new XElement("Entry",
                            new XElement("Message",
                                new XElement("Line", "Bei der Daten\x00FCbertragung ist ein Fehler aufgetreten."),
                                InfoIsGiven ? attachedInfoNodes.ToArray() : moduleMessageNodes,
                                new XElement("Line", errorNumberLine)
                            )
                        )
                    )
                );

            return new XDocument(root).ToString();
        }

        /// <summary>
        /// Replaces each "{0}" in the additional text with the material number. Null text stays
        /// null. Text without the placeholder, or an empty number, is returned unchanged, so the
        /// placeholder can remain in the output.
        /// </summary>
        private static string ApplyMaterialNumber(string additionalInfo, string materialNumber)
        {
            const string materialNumberPlaceholder = "{0}";

            if (additionalInfo == null)
                return null;

            if (!additionalInfo.Contains(materialNumberPlaceholder) || string.IsNullOrEmpty(materialNumber))
                return additionalInfo;

            return additionalInfo.Replace(materialNumberPlaceholder, materialNumber);
        }
    }
}
