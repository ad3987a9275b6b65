/*
 * Builds a read-only view of a certificate from an EricHoleZertifikatEigenschaften XML string,
 * accepting either the 1.0 or the 2.0 namespace. Create is the only way in, since the constructor
 * is private: it can unescape the input, parses it, enriches the parsed tree with extra elements
 * and then fills every property from that enriched tree. The helpers share no state; each one
 * finds the namespace again by calling GetValidCertificateInfoNs and then reads one element. The
 * enriched tree is also kept as the text returned by ToString and EscapedProperties, so the extra
 * elements show up there as well.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.ElsterInternals
{
    public class CertificateProperties : ICertificateProperties
    {
        /// <summary>
        /// Namespace 1.0 is the fallback whenever the root element is not in namespace 2.0.
        /// </summary>
        private static readonly XNamespace CertificateInfoNs1 = "http://www.elster.de/EricXML/1.0/EricHoleZertifikatEigenschaften";
        private static readonly XNamespace CertificateInfoNs2 = "http://www.elster.de/EricXML/2.0/EricHoleZertifikatEigenschaften";

        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Md")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Md")]
        public string SignatureMd5 { get; private set; }

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Sha")]
        public string SignatureSha1 { get; private set; }

        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Md")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Md")]
        public string EncryptionMd5 { get; private set; }

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Sha")]
        public string EncryptionSha1 { get; private set; }

        public string CertificateIndividualName { get; private set; }

        public string CertificatePathFile { get; private set; }

        public CertificateRegisterType RegisterType { get; private set; }

        public DateTime ValidTo { get; private set; }

        /// <summary>
        /// Unlike the other properties this one has a public setter, so callers can overwrite the
        /// state that Create computed.
        /// </summary>
        public CertificateValidationDateState ValidationDateState { get; set; }

        public bool IsTestCertificate { get; private set; }

        /// <summary>
        /// Whole days from today to ValidTo, which goes negative once the certificate has expired.
        /// For example, ValidTo ten days ahead gives 10, and ValidTo three days back gives -3.
        /// </summary>
        public int RemainingValidityInDays
        {
            get { return (ValidTo - DateTime.Today).Days; }
        }

        /// <summary>
        /// Re-escapes the stored XML text. Create always sets _properties, so the value is never
        /// null for a built instance.
        /// </summary>
        public string EscapedProperties
        {
            get { return EscapeSpecialChars(_properties); }
        }

        /// <summary>
        /// Identity rests only on the four public key fingerprints, with ordinal string comparison;
        /// names, dates, type and path are ignored. Two fingerprints that are both null count as
        /// equal.
        /// </summary>
        public bool Equals(ICertificateProperties other)
        {
            if (other == null)
            {
                return false;
            }

            return string.Equals(SignatureMd5, other.SignatureMd5) && string.Equals(SignatureSha1, other.SignatureSha1) &&
                string.Equals(EncryptionMd5, other.EncryptionMd5) && string.Equals(EncryptionSha1, other.EncryptionSha1);
        }

        /// <summary>
        /// Holds the enriched XML, written without formatting, including the
        /// ValidierungsDatumStatus, ZertifikatPfad and ZertifikatName elements that Create may have
        /// added.
        /// </summary>
        private string _properties;

        public override string ToString()
        {
            return _properties;
        }

        /// <summary>
        /// Compare two instances of this type.
        /// </summary>
        /// <param name="activeCertificate">Active certificate.</param>
        /// <param name="sendingCertificate">Sending certificate.</param>
        /// <returns>True if the certificates are equal or one of them is null.</returns>
        public static bool AreEqual(ICertificateProperties activeCertificate, ICertificateProperties sendingCertificate)
        {
            // A null on either side counts as a match, so this method cannot be used to detect a
            // missing certificate.
            if ((activeCertificate == null) || (sendingCertificate == null))
            {
                return true;
            }
            return activeCertificate.Equals(sendingCertificate);
        }

        /// <summary>
        /// Creates an ICertficateProperties instance for the given certificate
        /// </summary>
        /// <param name="certificateInfo">XML string (content of EricRequest.EricRequest.AbholenDatenFuerZertifikat.RequestCertificateInfoResult.CertificateInfo element)</param>
        /// <returns>Properties instance</returns>
        public static ICertificateProperties Create(string certificateInfo)
        {
            // Treats the text as not escaped and passes no config data, so no path or name
            // elements are added.
            return Create(certificateInfo, false);
        }

        public static ICertificateProperties Create(string certificateInfo, bool specialCharsAreEscaped)
        {
            return Create(certificateInfo, null, specialCharsAreEscaped);
        }

        /// <summary>
        /// This factory method creates a certificate properties object and adds
        /// two more properties: "ZertifikatPfad" und "ZertifikatName". These
        /// can be used to override the display and the access to the
        /// certificate (e.g. core storage in software case)
        /// </summary>
        /// <param name="certificateInfo"> XML string (content of EricRequest.EricRequest.AbholenDatenFuerZertifikat.RequestCertificateInfoResult.CertificateInfo element) </param>
        /// <param name="configData"> XML string (the EricLastCertData) </param>
        /// <param name="specialCharsAreEscaped"> the infos and configdata are escaped or not </param>
        /// <returns> Properties instance </returns>
        public static ICertificateProperties Create(string certificateInfo, XDocument configData, bool specialCharsAreEscaped)
        {
            // A null or empty string gives null rather than an exception; malformed XML still
            // throws from XDocument.Parse.
            if (String.IsNullOrEmpty(certificateInfo))
            {
                return null;
            }

            // With null configData both strings are empty, and AddExtendedCertificateProperties
            // then stops before adding path and name.
            Tuple<string, string> pathName = GetCertificatePathName(configData);
            string history = pathName.Item1;
            string stickName = pathName.Item2;
            // Only the certificate text and the two config strings are unescaped; configData
            // itself is read as it is.
            if (specialCharsAreEscaped)
            {
                certificateInfo = RemoveEscapedSpecialChars(certificateInfo);
                history = RemoveEscapedSpecialChars(history);
                stickName = RemoveEscapedSpecialChars(stickName);
            }

            var elementNameDoc = XDocument.Parse(certificateInfo);

            // Check if the desired element <"EricHoleZertifikatEigenschaften"> is really contained in the certificateInfo xml string
            if (elementNameDoc.Root == null || !elementNameDoc.Root.Elements().Any())
            {
                // An empty root such as <EricHoleZertifikatEigenschaften/> also yields null, not
                // an object with empty fields.
                return null;
            }

            // This must run before the properties are read: CertificatePathFile reads the
            // ZertifikatPfad element added here, and _properties captures the tree after it has
            // been changed.
            AddExtendedCertificateProperties(elementNameDoc, history, stickName);

            return new CertificateProperties
            {
                SignatureMd5 = GetSignatureMd5(elementNameDoc),
                SignatureSha1 = GetSignatureSha1(elementNameDoc),
                EncryptionMd5 = GetEncryptionMd5(elementNameDoc),
                EncryptionSha1 = GetEncryptionSha1(elementNameDoc),
                RegisterType = GetCertificateType(elementNameDoc),
                ValidTo = GetValidityDate(elementNameDoc),
                ValidationDateState = GetCertValidityDateState(elementNameDoc),
                IsTestCertificate = GetIsTestCertificate(elementNameDoc),
                CertificateIndividualName = GetCertificateIndividualName(elementNameDoc),
                CertificatePathFile = GetCertificatePathFile(elementNameDoc),
                _properties = elementNameDoc.ToString(SaveOptions.DisableFormatting)
            };
        }

        /// <summary>
        /// replaces the escaped special chars (ampersand, quote, apostrophe, less than, greater than)
        /// by the characters they stand for
        /// </summary>
        /// <returns>
        /// unescaped input string
        /// </returns>
        public static string RemoveEscapedSpecialChars(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // &amp; is replaced first, so "&amp;lt;" becomes "&lt;" in this pass and then "<".
            // Text escaped twice is therefore unescaped twice.
            return input.Replace("&amp;", "&").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&lt;", "<").Replace("&gt;", ">");
        }

        #region Helper methods and properties

        /// <summary>
        /// Create new instance
        /// </summary>
        private CertificateProperties()
        {
        }

        /// <param name="certificateInfo"> info about certificate </param>
        /// <returns> whether it is a testcertificate or not </returns>
        private static bool GetIsTestCertificate(XDocument certificateInfo)
        {
            // A missing Testzertifikat element means false. Convert.ToBoolean accepts "true" or
            // "false" in any letter case, and any other non-empty text throws FormatException.
            string testCertificateText = GetIsTestCertificateInfo(certificateInfo);

            return !string.IsNullOrEmpty(testCertificateText) && Convert.ToBoolean(testCertificateText, CultureInfo.InvariantCulture);
        }

        /// <param name="certificateInfo"> info about certificate </param>
        /// <returns> Is it a test certificate </returns>
        private static string GetIsTestCertificateInfo(XDocument certificateInfo)
        {
            XNamespace ns = GetValidCertificateInfoNs(certificateInfo);
            XElement isTestCertificate = certificateInfo.Descendants(ns + "Testzertifikat").FirstOrDefault();
            return isTestCertificate != null ? isTestCertificate.Value : string.Empty;
        }

        private static DateTime GetValidityDate(XContainer certificateInfo)
        {
            string dateString = GetValidityDateInfo(certificateInfo);
            // Only the first eight characters are parsed, as yyyyMMdd, so a value such as
            // "20251231120000" keeps just the date part. A value shorter than eight characters
            // makes Substring throw.
            return DateTime.ParseExact(dateString.Substring(0, 8), "yyyyMMdd", null, DateTimeStyles.None);
        }

        /// <param name="certificateInfo"> info about certificate </param>
        /// <returns> validation state </returns>
        private static CertificateValidationDateState GetCertValidityDateState(XContainer certificateInfo)
        {
            DateTime validTo = GetValidityDate(certificateInfo);
            DateTime today = DateTime.Today;
            // ValidTo counts as already expired on its own day. For example, ValidTo equal to
            // today gives Invalid, six weeks ahead gives InvalidityClose, and three months ahead
            // gives Valid.
            if (today >= validTo)
            {
                return CertificateValidationDateState.Invalid;
            }
            if (today >= validTo.AddMonths(-2))
            {
                return CertificateValidationDateState.InvalidityClose;
            }
            return CertificateValidationDateState.Valid;
        }

        /// <param name="certificateInfo"> info about certificate </param>
        /// <returns> validation state </returns>
        private static string GetValidityDateState(XContainer certificateInfo)
        {
            // Maps the enum to the text written into the ValidierungsDatumStatus element; any
            // state other than the two named ones becomes "Valid".
            switch (GetCertValidityDateState(certificateInfo))
            {
                case CertificateValidationDateState.Invalid:
                    return "Invalid";
                case CertificateValidationDateState.InvalidityClose:
                    return "InvalidityClose";
                default:
                    return "Valid";
            }
        }

        /// <param name="certificateInfo"> info about certificate </param>
        /// <returns> validity date (yyyyMMdd) </returns>
        private static string GetValidityDateInfo(XContainer certificateInfo)
        {
            XNamespace ns = GetValidCertificateInfoNs(certificateInfo);
            XElement ret = certificateInfo.Descendants(ns + "GueltigBis").FirstOrDefault();
            return ret != null ? ret.Value : null;
        }

        /// <summary>
        /// Get certificate type from certificate info.
        /// </summary>
        /// <param name="certificateInfo">See RequestCertificateInfoResult.CertificateInfo.</param>
        /// <returns>Certificate type.</returns>
        private static CertificateRegisterType GetCertificateType(XContainer certificateInfo)
        {
            return ParseCertificateTypeText(GetCertificateTypeText(certificateInfo));
        }

        private static string GetTokenType(XContainer certificateInfo)
        {
            XNamespace ns = GetValidCertificateInfoNs(certificateInfo);
            XElement ret = certificateInfo.Descendants(ns + "TokenTyp").FirstOrDefault();
            return ret != null ? ret.Value : null;
        }

        private static void AddExtendedCertificateProperties(XDocument certificateInfoDoc, string history, string stickName)
        {
            // The root is looked up only as a direct child of the document in the chosen
            // namespace; if it is in neither namespace, nothing is added.
            XNamespace ns = GetValidCertificateInfoNs(certificateInfoDoc);

            // Check if the desired element <"EricHoleZertifikatEigenschaften"> is really contained in the certificateInfo xml string
            XElement root = certificateInfoDoc.Element(ns + "EricHoleZertifikatEigenschaften");

            if (root == null)
            {
                return;
            }

            // One element is added under both property blocks. LINQ to XML copies an element that
            // already has a parent, so the second Add attaches a separate copy.
            var validationDateState = new XElement(ns + "ValidierungsDatumStatus", GetValidityDateState(certificateInfoDoc));

            if (certificateInfoDoc.Root != null)
            {
                XElement signatureZert = certificateInfoDoc.Root.Element(ns + "Signaturzertifikateigenschaften");
                // Each block gets the status only if it has none yet, so input that already holds
                // ValidierungsDatumStatus keeps its own value.
                if (signatureZert != null && (signatureZert.Element(ns + "ValidierungsDatumStatus") == null))
                {
                    signatureZert.Add(validationDateState);
                }
                XElement encryptionZert = certificateInfoDoc.Root.Element(ns + "Verschluesselungszertifikateigenschaften");
                if (encryptionZert != null && (encryptionZert.Element(ns + "ValidierungsDatumStatus") == null))
                {
                    encryptionZert.Add(validationDateState);
                }
            }

            // Without a HistoryItem value no path or name is added, even when a StickName was
            // given.
            if (string.IsNullOrEmpty(history))
            {
                return;
            }

            // For a token type other than "Software" the path element is added empty.
            // GetCertificatePathFile then finds it and returns an empty string instead of falling
            // back to the CN.
            var zertPath = new XElement(ns + "ZertifikatPfad", GetCertificatePath(history, GetTokenType(certificateInfoDoc)));
            var zertName = new XElement(ns + "ZertifikatName", GetCertificateName(stickName, GetTokenType(certificateInfoDoc)));

            if (root.Element(ns + "ZertifikatPfad") == null)
            {
                root.Add(zertPath);
            }

            if (root.Element(ns + "ZertifikatName") == null)
            {
                root.Add(zertName);
            }
        }

        private static Tuple<string, string> GetCertificatePathName(XDocument configData)
        {
            string historyValue = string.Empty;
            string stickNameValue = string.Empty;

            if (configData == null)
            {
                return new Tuple<string, string>(historyValue, stickNameValue);
            }

            // SingleOrDefault throws if the config holds more than one HistoryItem or more than
            // one StickName anywhere in the tree.
            XElement xeHistory = configData.Descendants("HistoryItem").SingleOrDefault();
            if (xeHistory != null)
            {
                // Takes the string form of the first child node, not Value, so a nested element
                // would come back as markup and only the first node of mixed content is used.
                historyValue = xeHistory.FirstNode.ToString();
            }
            XElement xeStickName = configData.Descendants("StickName").SingleOrDefault();
            if (xeStickName != null)
            {
                stickNameValue = xeStickName.Value;
            }

            return new Tuple<string, string>(historyValue, stickNameValue);
        }

        private static string GetCertificatePath(string name, string tokenType)
        {
            // The match is exact and case-sensitive; a null or different token type gives an empty
            // path.
            if (tokenType == "Software")
            {
                return name;
            }

            return string.Empty;
        }

        private static string GetCertificateName(string stickName, string tokenType)
        {
            // Software tokens always get the fixed display name, and the stick name is ignored;
            // every other token type uses the stick name from the config.
            if (tokenType == "Software")
            {
                return "ELSTER-Basis (Software-Zertifikat)";
            }

            return stickName;
        }

        /// <summary>
        /// Parse RegisterierType element text value from xml node tree
        /// </summary>
        private static CertificateRegisterType ParseCertificateTypeText(string rawCertificateType)
        {
            // The text must match a member name exactly. Null, empty or any other text throws
            // ArgumentOutOfRangeException, which makes Create fail.
            switch (rawCertificateType)
            {
                case "Unbekannt":
                    return CertificateRegisterType.Unbekannt;
                case "Person":
                    return CertificateRegisterType.Person;
                case "Organisation":
                    return CertificateRegisterType.Organisation;
                case "Rechteverwalter":
                    return CertificateRegisterType.Rechteverwalter;
                case "BZStInland":
                    return CertificateRegisterType.BZStInland;
                case "BZStAusland":
                    return CertificateRegisterType.BZStAusland;
                case "BZStKevizz":
                    return CertificateRegisterType.BZStKevizz;
                default:
                    throw new ArgumentOutOfRangeException("rawCertificateType");
            }
        }

        /// <summary>
        /// Get Register type as string from xml value type
        /// </summary>
        private static string GetCertificateTypeText(XContainer certificateInfo)
        {
            XNamespace ns = GetValidCertificateInfoNs(certificateInfo);
            // Searches the whole tree and takes the first Registrierertyp with non-empty text, so
            // an empty earlier element is skipped.
            XElement ret = certificateInfo.Descendants(ns + "Registrierertyp").FirstOrDefault(n => !string.IsNullOrEmpty(n.Value));
            return ret != null ? ret.Value : null;
        }

        private static string GetEncryptionSha1(XContainer certificateInfo)
        {
            // The four fingerprint getters only look at direct children of the signature or
            // encryption property block and take the first match; a missing element gives null.
            XNamespace ns = GetValidCertificateInfoNs(certificateInfo);
            XElement ret =
                certificateInfo.Descendants(ns + "Verschluesselungszertifikateigenschaften").Elements(ns + "PublicKeySHA1").FirstOrDefault();
            return ret != null ? ret.Value : null;
        }

        private static string GetEncryptionMd5(XContainer certificateInfo)
        {
            XNamespace ns = GetValidCertificateInfoNs(certificateInfo);
            XElement ret =
                certificateInfo.Descendants(ns + "Verschluesselungszertifikateigenschaften").Elements(ns + "PublicKeyMD5").FirstOrDefault();
            return ret != null ? ret.Value : null;
        }

        private static string GetSignatureSha1(XContainer certificateInfo)
        {
            XNamespace ns = GetValidCertificateInfoNs(certificateInfo);
            XElement ret =
                certificateInfo.Descendants(ns + "Signaturzertifikateigenschaften").Elements(ns + "PublicKeySHA1").FirstOrDefault();
            return ret != null ? ret.Value : null;
        }

        private static string GetSignatureMd5(XContainer certificateInfo)
        {
            XNamespace ns = GetValidCertificateInfoNs(certificateInfo);
            XElement ret =
                certificateInfo.Descendants(ns + "Signaturzertifikateigenschaften").Elements(ns + "PublicKeyMD5").FirstOrDefault();
            return ret != null ? ret.Value : null;
        }

        private static string GetCertificateIndividualName(XContainer certificateInfo)
        {
            XNamespace ns = GetValidCertificateInfoNs(certificateInfo);

            // Walks every Info element under any Subjekt of the signature block. An Info element
            // with no Name or no Wert child is treated as having empty text for it.
            IEnumerable<XElement> subjectValueInfoPairs = certificateInfo.Descendants(ns + "Signaturzertifikateigenschaften")
                    .Descendants(ns + "Subjekt")
                    .Descendants(ns + "Info");

            foreach (XElement subjectInfoPair in subjectValueInfoPairs)
            {
                XElement idElement = subjectInfoPair.Element(ns + "Name");
                XElement valueElement = subjectInfoPair.Element(ns + "Wert");

                string id = idElement != null ? idElement.Value : string.Empty;
                string value = valueElement != null ? valueElement.Value : string.Empty;

                // The match is case-sensitive. Only the first CN pair found under the signature
                // certificate's subject is returned, and an empty string is returned when there is
                // none.
                if (id == "CN")
                {
                    return value;
                }
            }
            return string.Empty;
        }

        private static string GetCertificatePathFile(XContainer certificateInfo)
        {
            XNamespace ns = GetValidCertificateInfoNs(certificateInfo);
            IEnumerable<XElement> zertPfad = certificateInfo.Descendants(ns + "ZertifikatPfad");
            // An IList returned by Descendants is reused as it is, otherwise the sequence is
            // materialised once, so it is not enumerated twice by Any and Single.
            IList<XElement> result = (zertPfad as IList<XElement>) ?? zertPfad.ToList();
            if (!result.Any())
            {
                // With no ZertifikatPfad at all, the signature certificate's CN is used as the
                // path, or an empty string when there is none.
                return GetCertificateIndividualName(certificateInfo);
            }
            // More than one ZertifikatPfad anywhere in the tree makes Single throw.
            return result.Single().Value;
        }

        /// <summary>
        /// Overload resolution picks this version for XDocument arguments and the XContainer
        /// version for anything else; both check only direct children for the 2.0 root element.
        /// </summary>
        private static XNamespace GetValidCertificateInfoNs(XDocument certificateInfoDoc)
        {
            if (certificateInfoDoc.Element(CertificateInfoNs2 + "EricHoleZertifikatEigenschaften") != null)
            {
                return CertificateInfoNs2;
            }
            return CertificateInfoNs1;
        }

        private static XNamespace GetValidCertificateInfoNs(XContainer certificateInfoDoc)
        {
            if (certificateInfoDoc.Element(CertificateInfoNs2 + "EricHoleZertifikatEigenschaften") != null)
            {
                return CertificateInfoNs2;
            }
            return CertificateInfoNs1;
        }

        private static string EscapeSpecialChars(string input)
        {
            // The ampersand is replaced first so that the entities produced by the later
            // replacements are not escaped a second time; for example "<" becomes "&lt;" and not
            // "&amp;lt;".
            return input.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        #endregion
    }
}
