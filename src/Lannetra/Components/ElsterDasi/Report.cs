namespace Lannetra.Components.ElsterDasi
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;

    using Lannetra.Components.ElsterInternals;

    /// <summary>
    /// This is the Report class used by DASI to write a report for the backup/restore actions of certificates.
    /// </summary>
    internal class Report
    {
        private readonly XDocument _xmlDoc;

        /// <summary>
        /// Creates a new instance of the Report class based on a report file.
        /// </summary>
        /// <param name="filePath">The file path of the report file to load.</param>
        /// <returns>A new Report instance.</returns>
        public static Report Create(string filePath)
        {
            return new Report(filePath);
        }

        /// <summary>
        /// Creates a new instance of the Report class without any contents.
        /// </summary>
        /// <returns>A new Report instance.</returns>
        public static Report CreateEmpty()
        {
            return new Report();
        }

        /// <summary>
        /// Gets or sets the success of this report.
        /// </summary>
        public bool Success
        {
            get
            {
                // Single throws when Success is missing or repeated. An empty value reads as true.
                // Otherwise Convert.ToBoolean accepts only "true" or "false" in any case and
                // throws on other text.
                var success = (from node in _xmlDoc.Descendants("Elster").Elements("Success") select node).Single();
                return success == null || string.IsNullOrEmpty(success.Value) || Convert.ToBoolean(success.Value, CultureInfo.CurrentCulture);
            }

            set
            {
                (from node in _xmlDoc.Descendants("Elster").Elements("Success") select node).Single().Value = Convert.ToString(Success && value, CultureInfo.CurrentCulture).ToLower(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether additional information is shown by the UI of the migration module.
        /// </summary>
        public bool ShowInfo
        {
            get
            {
                // Same rules as Success: Info must occur exactly once, and an empty value reads as
                // true.
                var info = (from node in _xmlDoc.Descendants("Elster").Elements("Info") select node).Single();
                return info == null || string.IsNullOrEmpty(info.Value) || Convert.ToBoolean(info.Value, CultureInfo.CurrentCulture);
            }

            set
            {
                (from node in _xmlDoc.Descendants("Elster").Elements("Info") select node).Single().Value = Convert.ToString(ShowInfo && value, CultureInfo.CurrentCulture).ToLower(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Gets the certificates for the given app identifier.
        /// </summary>
        /// <param name="appIdentifier">The app identifier.</param>
        /// <returns>All certificates for this app identifier.</returns>
        public IEnumerable<Certificate> GetCertificates(string appIdentifier)
        {
            // Descendants covers Certificate elements in both Certificates and
            // DuplicateCertificates. The query is lazy and reads the document again on each
            // enumeration.
            return from certificateNode in _xmlDoc.Descendants("Certificate")
                   select CreateFromReport(certificateNode, appIdentifier) into certificate
                   where certificate != null
                   select certificate;
        }

        /// <summary>
        /// Adds a certificate to the report.
        /// </summary>
        /// <param name="certificate">The certificate to add.</param>
        /// <param name="appIdentifier">The app identifier.</param>
        public void AddCertificate(Certificate certificate, string appIdentifier)
        {
            XElement section;
            var softwareCertificate = certificate as SoftwareCertificate;
            // Only software certificates flagged as duplicates go to DuplicateCertificates; every
            // other kind goes to Certificates.
            if (softwareCertificate != null && softwareCertificate.IsDuplicate)
            {
                // Single throws if the loaded file lacks the section or has it twice.
                section = _xmlDoc.Descendants("DuplicateCertificates").Single();
            }
            else
            {
                section = _xmlDoc.Descendants("Certificates").Single();
            }

            section.Add(certificate.CreateForReport(appIdentifier));
        }

        /// <summary>
        /// Saves the report.
        /// </summary>
        /// <param name="filePath">The file path where the report is saved.</param>
        public void Save(string filePath)
        {
            _xmlDoc.Save(filePath);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Report"/> class.
        /// </summary>
        private Report()
        {
            // Template with each section once, as the Single calls require. Success and Info start
            // empty, which reads as true.
            _xmlDoc = new XDocument(
                new object[]
                {
                    new XElement("Elster", new object[]
                    {
                        new XElement("Success"),
                        new XElement("Comment"),
                        new XElement("Certificates"),
                        new XElement("DuplicateCertificates"),
                        new XElement("Info")
                    })
                });
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Report"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        private Report(string filePath)
        {
            // Throws if the file is missing or not well-formed XML. The sections are not checked
            // here; a missing one fails later in Single.
            _xmlDoc = XDocument.Load(filePath);
        }

        /// <summary>
        /// Creates a certificate from the responding XML element.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        /// <param name="appIdentifier">The app identifier.</param>
        /// <returns>The certificate created from the XML element; null if it was for a different app.</returns>
        private static Certificate CreateFromReport(XElement certificate, string appIdentifier)
        {
            // Elements for another application give null, which GetCertificates filters out.
            return !object.Equals(appIdentifier, certificate.TryGetElementValue("AppIdentifier")) ? null : CertificateFactory.CreateFromReport(certificate);
        }
    }
}
