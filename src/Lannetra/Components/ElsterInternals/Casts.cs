#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterInternals
{
    public static class Casts
    {
        #region Declarations

        private const char Comma = ',';
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        #endregion Declarations

        #region Public members

        /// <summary>
        /// Reads a GuidList root with GUID child elements. Returns an empty collection for null or
        /// empty input, but null when the root or every GUID element is missing, so callers must
        /// tell these two cases apart.
        /// </summary>
        public static System.Collections.ObjectModel.Collection<System.Guid> GetGuidCollectionFromXml(string listGuidOut)
        {
            System.Collections.ObjectModel.Collection<System.Guid> guids = new System.Collections.ObjectModel.Collection<System.Guid>();
            if (String.IsNullOrEmpty(listGuidOut))
            {
                // alle Transferhandles sind überflüssig, return "leere" Collection
                return guids;
            }
            else
            {
                // parse the XML data
                bool isXMLValid = true;
                var doc = new XmlDocument();
                // Malformed XML makes LoadXml throw; nothing in this method catches it.
                doc.LoadXml(listGuidOut);

                // The XPath is relative to the document node, so GuidList has to be the root
                // element and must carry no namespace.
                XmlNode listGuids = doc.SelectSingleNode("GuidList");
                if (listGuids == null)
                {
                    isXMLValid = false;
                }
                else
                {
                    XmlNodeList guidList = listGuids.SelectNodes("GUID");
                    if (guidList == null)
                    {
                        isXMLValid = false;
                    }
                    else if (guidList.Count == 0)
                    {
                        isXMLValid = false;
                    }
                    else
                    {
                        for (int i = 0; i < guidList.Count; i++)
                        {
                            var xmlNode = guidList.Item(i);
                            if (xmlNode != null)
                            {
                                // Text that is not a GUID makes the Guid constructor throw, so the
                                // whole call fails rather than skipping that entry.
                                var transferHandle = new Guid(xmlNode.InnerText);
                                guids.Add(transferHandle);
                            }
                        }
                    }
                }

                // This is reached only when parsing took the invalid path; a list with at least
                // one GUID element never returns null here.
                if (!isXMLValid)
                {
                    return null;
                }
            }
            return guids;
        }

        /// <summary>
        /// Parse a numeric list of transferhandles from string and return an iterator over GUIDs.
        /// </summary>
        /// <param name="listGuidOut">numeric list of transfer handles</param>
        /// <returns>iterator over GUIDs</returns>
        public static IEnumerable<Guid> GetGuidEnumeratorFromCommaSeparatedList(string listGuidOut)
        {
            // Same rules as the char-separated version, with the separator fixed to a comma.
            return GetGuidEnumeratorFromCharSeparatedList(listGuidOut, Comma);
        }

        /// <summary>
        /// Get commaseparated string of IDs
        /// </summary>
        /// <returns> string</returns>
        public static string GetCommaSeparatedListFromGuidList(IList<Guid> guidSeparator)
        {
            // A null list yields an empty string, so nothing separates a null list from an empty
            // one.
            if (guidSeparator == null)
            {
                return String.Empty;
            }

            string guidList = String.Empty;

            try
            {
                var idList = new StringBuilder(String.Empty);
                foreach (Guid id in guidSeparator)
                {
                    // Each GUID is written in the default "D" format, for example
                    // 00000000-0000-0000-0000-000000000000, and each one gets a comma after it.
                    idList.Append(id);
                    idList.Append(Comma);
                }
                if (idList != null)
                {
                    // Trimming removes the one trailing comma: two GUIDs give "a,b," and then
                    // "a,b". An empty list gives an empty string.
                    guidList = idList.ToString().Trim(new[] { Comma });
                }
            }
            catch (OutOfMemoryException)
            {
                string buf;
                buf = string.Format("OutOfMem: {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                // The "OutOfMem: " prefix plus a method name this long always exceeds 30
                // characters, so the substring never throws; the caller gets an empty string.
                Log.Trace(buf.Substring(0, 30));
            }
            return guidList;
        }

        /// <summary>
        /// Parse a numeric list of transferhandles from string and return an iterator over GUIDs.
        /// </summary>
        /// <param name="listGuidOut">numeric list of transfer handles, separated by separator</param>
        /// <param name="separator">any char</param>
        /// <returns>iterator over GUIDs</returns>
        public static IEnumerable<Guid> GetGuidEnumeratorFromCharSeparatedList(string listGuidOut, char separator)
        {
            if (String.IsNullOrEmpty(listGuidOut))
            {
                // alle Transferhandles sind überflüssig, return "leere" Collection
                return Enumerable.Empty<Guid>();
            }
            else
            {
                // Split keeps empty pieces, so a leading, trailing or doubled separator gives an
                // empty string and new Guid throws. Because LINQ is lazy, that exception only
                // appears when the result is enumerated, not when this method is called.
                return ((from guid in listGuidOut.Split(separator) select new Guid(guid))).AsEnumerable();
            }
        }

        /// <summary>
        /// Transforms an object to a string by serialization, considering numbers and
        /// removing unwanted namespaces and the xml header
        /// </summary>
        /// <param name="xmlValue">any xml value</param>
        /// <returns>string</returns>
        [SuppressMessage(
            "Microsoft.Usage",
            "CA2202:Do not dispose objects multiple times")]
        public static string GetStringFromXmlObjectViaSerialization(Object xmlValue)
        {
            if (xmlValue == null)
            {
                return String.Empty;
            }
            // A StringWriter only creates UTF16 code which has the problem that it doesn't support line breaks etc...

            string result;
            var encoding = new UTF8Encoding();

            // Writing to a UTF-8 stream makes the XML declaration say utf-8; a StringWriter would
            // declare utf-16.
            using (var memoryStream = new System.IO.MemoryStream())
            {
                using (var xtw = new XmlTextWriter(memoryStream, encoding))
                {
                    // Remove trailing zeros from float and double values, this is necessary because
                    // overwriting the regional settings by cultureinvariant doesn't work
                    SendingDataXmlOperations.RoundNumbersProperly(xmlValue);
                    object xmlValueCopy = xmlValue;
                    var serializer = new XmlSerializer(xmlValueCopy.GetType());
                    using (var writer = XmlWriter.Create(xtw))
                    {
                        serializer.Serialize(writer, xmlValueCopy);
                    }
                    // GetBuffer returns the whole internal buffer, including unused capacity after
                    // the written bytes. Those bytes decode as '\0' characters, which the TrimEnd
                    // further down removes.
                    result = encoding.GetString(memoryStream.GetBuffer());
                }
            }

            result = SendingDataXmlOperations.FormatNumbersProperly(result, xmlValue);
            result = SendingDataXmlOperations.RemoveUnauthorizedNamespaces(result);
            // The declaration is changed to upper case "UTF-8". Any other "utf-8" text in the
            // content is changed as well.
            result = result.Replace("utf-8", "UTF-8");
            char nullChar = Convert.ToChar("\0");
            result = result.TrimEnd(new[] { nullChar });
            return result;
        }

        /// <summary>
        /// Parse an XML list of transferhandles (GuidList) from string and return it as a comma separated string.
        /// </summary>
        /// <param name="listGuidOut">XML list of transfer handles</param>
        /// <returns>string</returns>
        public static string GetCommaSeparatedSendCaseString(string listGuidOut)
        {
            // Gives the same output as the GUID-collection path, but the GUID texts are copied as
            // they are, without checking them. Every invalid or empty case returns an empty
            // string.
            if (String.IsNullOrEmpty(listGuidOut))
            {
                // alle Transferhandles sind überflüssig, return empty
                return String.Empty;
            }
            else
            {
                string result = String.Empty;
                try
                {
                    // create output string containing all SendIds
                    var idList = new StringBuilder(String.Empty);

                    // parse the XML data
                    var doc = new XmlDocument();
                    // Malformed XML throws here; only OutOfMemoryException is caught below.
                    doc.LoadXml(listGuidOut);

                    var listGuids = doc.SelectSingleNode("GuidList");
                    if (listGuids == null)
                    {
                        return String.Empty;
                    }
                    XmlNodeList guidList = listGuids.SelectNodes("GUID");
                    if (guidList == null)
                    {
                        return String.Empty;
                    }

                    if (guidList.Count == 0)
                    {
                        return String.Empty;
                    }
                    else
                    {
                        for (int i = 0; i < guidList.Count; i++)
                        {
                            var xmlNode = guidList.Item(i);
                            if (xmlNode != null)
                            {
                                // A comma goes in before every entry except the first, so there is
                                // never a trailing comma.
                                if (idList.Length != 0)
                                {
                                    idList.Append(",");
                                }
                                idList.Append(xmlNode.InnerText);
                            }
                        }
                        result = idList.ToString();
                    }
                }
                catch (OutOfMemoryException)
                {
                    string buf;
                    buf = string.Format("OutOfMem: {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    Log.Trace(buf.Substring(0, 30));
                }
                return result;
            }
        }
        #endregion
    }
}
