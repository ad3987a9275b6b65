/*
 * Reads a register XML file from the directory in Options.ElsterDataDir and exposes its active
 * stick entries as tuples of name, key store file, device and company. Create loads the file from
 * disk, while the internal constructor accepts a document that is already loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Implementation of the parsing of the certificate register file.
    /// </summary>
    public class CertificateRegister
    {
        private readonly XDocument _register;

        public static CertificateRegister Create()
        {
            var path = Path.Combine(Options.ElsterDataDir, "PKCS_11DLL.xml");
            if (!File.Exists(path))
            {
                Log.Error(CultureInfo.InvariantCulture, "Certificate register file \"{0}\" does not exist", path);
            }

            return new CertificateRegister(XDocument.Load(path));
        }

        internal CertificateRegister(XDocument register)
        {
            _register = register;
        }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The query runs again on each access and each enumeration. Only dll elements under sticks
        /// elements count, and the tuple takes KeyStore from the file element. Members of the
        /// dynamic items are bound at run time.
        /// </summary>
        public virtual IEnumerable<Tuple<string, string, string, string>> StickCertificates =>
            ExtractCertificateSpecifics(_register.Descendants("sticks").Elements("dll"))
                .Select(certificate => Tuple.Create((string)certificate.Name, (string)certificate.KeyStore, (string)certificate.Device, (string)certificate.Company));

        private static IEnumerable<dynamic> ExtractCertificateSpecifics(IEnumerable<XElement> certificates)
        {
            // Skips entries whose active child is missing or not exactly "1"; any other missing
            // child becomes an empty string.
            return from XElement certificateNode in certificates
                   let nodeActive = certificateNode.Element("active")
                   where nodeActive != null && nodeActive.Value == "1"
                   let nodeName = certificateNode.Element("name")
                   let nodeFile = certificateNode.Element("file")
                   let nodeDevice = certificateNode.Element("device")
                   let nodeCompany = certificateNode.Element("company")
                   select new
                   {
                       Name = nodeName == null ? string.Empty : nodeName.Value,
                       KeyStore = nodeFile == null ? string.Empty : nodeFile.Value,
                       Device = nodeDevice == null ? string.Empty : nodeDevice.Value,
                       Company = nodeCompany == null ? string.Empty : nodeCompany.Value,
                   };
        }
    }
}
