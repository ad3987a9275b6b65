// Stands in for the ELSTER server behind the ERiC and OTTO libraries. It keeps what it receives in
// a folder on this machine: the registry value ElsterServer under
// HKLM\SOFTWARE\Tallatix\Elektronische Steueranmeldung\Optionen, by default the folder ElsterServer
// below the ELSTER data folder. Each transmission gets a transfer ticket derived from its data and
// its entry date and is kept as Eingang\<ticket>.xml; an LStB transmission also gets an accepted
// protocol and an ELStAM transmission a change list, kept as data package Pakete\<object id>.xml.
// Mailbox requests (Datenabholung: PostfachAnfrage, Abholung, PostfachBestaetigung) are answered
// from what it holds for the same certificate; the OTTO stand-in downloads the packages by object id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.EricWrapper.NativeBindings
{
    internal static class ElsterServer
    {
        private const string FolderSetting = @"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\Elektronische Steueranmeldung\Optionen\ElsterServer";
        private const string Timestamp = "yyyyMMddHHmmss";
        private static readonly XNamespace V11 = "http://www.elster.de/elsterxml/schema/v11";
        private static readonly XNamespace Abholung = "http://finkonsens.de/elster/elsterdatenabholung/v3";
        private static readonly XNamespace Protokoll = "http://www.elsterfachmethodik.de/protokollverfahren/version6/XMLSchema";

        internal static string Folder
        {
            get
            {
                var folder = RegUtil.GetRegString(FolderSetting);
                return string.IsNullOrEmpty(folder) ? Path.Combine(Options.ElsterDataDir, "ElsterServer") : folder;
            }
        }

        private static string Inbox => Path.Combine(Folder, "Eingang");

        private static string Packages => Path.Combine(Folder, "Pakete");

        /// <summary>
        /// Takes a transmission and returns the server answer. A Nutzdatenblock addressed to a tax
        /// office (Empfaenger id="F") that is not known is rejected in its NutzdatenHeader; a
        /// transmission without rejected blocks is kept, a mailbox request is answered.
        /// </summary>
        internal static XDocument Receive(XDocument data, X509Certificate2 certificate, DateTime now, Func<string, bool> isTaxOffice)
        {
            var ns = data.Root.Name.Namespace;
            var header = data.Root.Element(ns + "TransferHeader");
            var verfahren = (string)header.Element(ns + "Verfahren");
            var datenart = (string)header.Element(ns + "DatenArt");
            var eingang = now.ToString(Timestamp, CultureInfo.InvariantCulture);
            // The TransferTicket is the first 32 hex digits of the SHA-1 of the entry time (to the
            // second) and the unformatted data, so identical data received twice within one second
            // gets the same ticket and its Eingang file is written again; the ELSTER server issues
            // a ticket of its own to each transmission.
            var ticket = Hex(Hash(eingang + data.ToString(SaveOptions.DisableFormatting))).Substring(0, 32);
            var thumbprint = certificate == null ? string.Empty : certificate.Thumbprint;

            var blocks = new List<XElement>();
            var rejected = false;
            foreach (var block in data.Root.Element(ns + "DatenTeil").Elements(ns + "Nutzdatenblock"))
            {
                var ndh = block.Element(ns + "NutzdatenHeader");
                var empfaenger = ndh.Element(ns + "Empfaenger");
                var unknownOffice = empfaenger != null && (string)empfaenger.Attribute("id") == "F" && !isTaxOffice(empfaenger.Value);
                rejected |= unknownOffice;
                var answer = verfahren == "ElsterDatenabholung" ? Mailbox(block.Element(ns + "Nutzdaten"), thumbprint, now) : null;
                blocks.Add(new XElement(V11 + "Nutzdatenblock",
                    new XElement(V11 + "NutzdatenHeader", new XAttribute("version", "11"),
                        new XElement(V11 + "NutzdatenTicket", (string)ndh.Element(ns + "NutzdatenTicket")),
                        empfaenger == null ? null : new XElement(V11 + "Empfaenger", new XAttribute("id", (string)empfaenger.Attribute("id") ?? string.Empty), empfaenger.Value),
                        Rc(unknownOffice ? "610001038" : "0", unknownOffice
                            ? "Das Finanzamt " + empfaenger.Value + " ist nicht bekannt."
                            : answer == null ? "Die Daten wurden angenommen." : "Ihre Anfrage wurde bearbeitet.")),
                    answer == null ? null : new XElement(V11 + "Nutzdaten", answer)));
            }

            if (!rejected && verfahren != "ElsterDatenabholung")
            {
                Keep(data, ticket, eingang, verfahren, datenart, thumbprint);
            }

            var testmerker = (string)header.Element(ns + "Testmerker");
            // The TransferHeader return code here is always 0, even when blocks were rejected, so
            // a rejection shows only in the NutzdatenHeader of its block. The real server can also
            // fail a transfer as a whole in its TransferHeader.
            return new XDocument(new XElement(V11 + "Elster",
                new XElement(V11 + "TransferHeader", new XAttribute("version", "11"),
                    new XElement(V11 + "Verfahren", verfahren),
                    new XElement(V11 + "DatenArt", datenart),
                    new XElement(V11 + "Vorgang", (string)header.Element(ns + "Vorgang")),
                    new XElement(V11 + "TransferTicket", ticket),
                    string.IsNullOrEmpty(testmerker) ? null : new XElement(V11 + "Testmerker", testmerker),
                    new XElement(V11 + "HerstellerID", (string)header.Element(ns + "HerstellerID")),
                    new XElement(V11 + "DatenLieferant", (string)header.Element(ns + "DatenLieferant")),
                    new XElement(V11 + "EingangsDatum", eingang),
                    Rc("0", "Ihr Request wurde bearbeitet"),
                    new XElement(V11 + "VersionClient", (string)header.Element(ns + "VersionClient")),
                    string.IsNullOrEmpty(testmerker) ? null : new XElement(V11 + "Zusatz",
                        new XElement(V11 + "ElsterInfo", "Die Daten wurden als Testfall angenommen und werden nicht weiterverarbeitet."))),
                new XElement(V11 + "DatenTeil", blocks)));
        }

        /// <summary>
        /// The data package with the object id, if it was provided for the certificate; null
        /// otherwise.
        /// </summary>
        internal static byte[] ReadPackage(string objectId, string thumbprint)
        {
            var record = Records().FirstOrDefault(r => (string)r.Attribute("paket") == objectId && (string)r.Attribute("zertifikat") == thumbprint);
            var file = Path.Combine(Packages, objectId + ".xml");
            return record != null && File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        private static void Keep(XDocument data, string ticket, string eingang, string verfahren, string datenart, string thumbprint)
        {
            var ns = data.Root.Name.Namespace;
            var bereitstellung = verfahren == "ElsterLohn" && datenart == "LStB" ? "ELOProtokoll"
                : verfahren == "ElsterLohn2" ? "AenderungslisteDUe" : null;
            var record = new XElement("Eingang",
                new XAttribute("ticket", ticket), new XAttribute("eingang", eingang), new XAttribute("verfahren", verfahren),
                new XAttribute("datenart", datenart), new XAttribute("zertifikat", thumbprint), data.Root);
            if (bereitstellung != null)
            {
                var objectId = new Guid(Hash("paket" + ticket).Take(16).ToArray()).ToString();
                var blocks = data.Root.Element(ns + "DatenTeil").Elements(ns + "Nutzdatenblock").ToList();
                var package = bereitstellung == "ELOProtokoll"
                    ? new XElement(Protokoll + "Protokoll", new XAttribute("version", "6"),
                        new XElement(Protokoll + "ZeitStempel", eingang),
                        new XElement(Protokoll + "DatenTeil", new XAttribute("transferTicket", ticket), new XAttribute("code", "0"),
                            new XAttribute("text", "Die Daten wurden angenommen."),
                            blocks.Select(b => new XElement(Protokoll + "Nutzdatenblock",
                                new XAttribute("nutzdatenTicket", (string)b.Element(ns + "NutzdatenHeader").Element(ns + "NutzdatenTicket")),
                                new XAttribute("code", "2"), new XAttribute("text", "angenommen")))))
                    : new XElement(Abholung + "Aenderungsliste", new XAttribute("anforderungsticket", ticket), new XAttribute("eingang", eingang),
                        blocks.SelectMany(b => b.Element(ns + "Nutzdaten").Elements()));
                Directory.CreateDirectory(Packages);
                File.WriteAllText(Path.Combine(Packages, objectId + ".xml"), package.ToString(SaveOptions.DisableFormatting), new UTF8Encoding(false));
                record.Add(new XAttribute("bereitstellung", bereitstellung), new XAttribute("paket", objectId));
                var steuernummer = data.Root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Steuernummer");
                if (steuernummer != null && bereitstellung == "AenderungslisteDUe")
                {
                    record.Add(new XAttribute("steuernummer", steuernummer.Value));
                }
            }

            Directory.CreateDirectory(Inbox);
            record.Save(Path.Combine(Inbox, ticket + ".xml"));
        }

        /// <summary>
        /// Answers the Datenabholung requests of one Nutzdaten element.
        /// </summary>
        private static XElement Mailbox(XElement nutzdaten, string thumbprint, DateTime now)
        {
            var answer = new XElement(Abholung + "Datenabholung", new XAttribute("version", "31"));
            var records = Records().Where(r => (string)r.Attribute("zertifikat") == thumbprint && r.Attribute("paket") != null).ToList();
            foreach (var request in nutzdaten.Elements(Abholung + "Datenabholung").Elements())
            {
                var ids = request.DescendantsAndSelf().Select(e => (string)e.Attribute("id")).Where(id => id != null).ToList();
                switch (request.Name.LocalName)
                {
                    case "PostfachAnfrage":
                        var art = (string)request.Element(Abholung + "DatenartBereitstellung")?.Attribute("name");
                        var onlyNew = (string)request.Attribute("einschraenkung") == "neue";
                        var from = (string)request.Attribute("von") ?? string.Empty;
                        var max = int.Parse((string)request.Attribute("max") ?? "1000", CultureInfo.InvariantCulture);
                        answer.Add(new XElement(Abholung + "PostfachAnfrage", records
                            .Where(r => (string)r.Attribute("bereitstellung") == art && (!onlyNew || r.Attribute("abgeholt") == null)
                                        && string.CompareOrdinal((string)r.Attribute("eingang"), from) >= 0)
                            .Take(max).Select(Bereitstellung)));
                        break;
                    case "Abholung":
                        answer.Add(records.Where(r => ids.Contains((string)r.Attribute("ticket"))).Select(r => new XElement(Abholung + "Abholung",
                            new XAttribute("id", (string)r.Attribute("ticket")), new XAttribute("bereitstellungsticket", (string)r.Attribute("ticket")),
                            new XAttribute("steuerart", (string)r.Attribute("bereitstellung")),
                            new XElement(Abholung + "Datenpaket", XElement.Parse(Encoding.UTF8.GetString(ReadPackage((string)r.Attribute("paket"), thumbprint)))))));
                        break;
                    case "PostfachBestaetigung":
                        foreach (var record in records.Where(r => ids.Contains((string)r.Attribute("ticket"))))
                        {
                            record.SetAttributeValue("abgeholt", now.ToString(Timestamp, CultureInfo.InvariantCulture));
                            record.Document.Save(Path.Combine(Inbox, (string)record.Attribute("ticket") + ".xml"));
                        }

                        answer.Add(new XElement(Abholung + "PostfachBestaetigung", ids.Select(id => new XElement(Abholung + "Bereitstellung", new XAttribute("id", id)))));
                        break;
                }
            }

            return answer;
        }

        private static XElement Bereitstellung(XElement record)
        {
            var ticket = (string)record.Attribute("ticket");
            var objectId = (string)record.Attribute("paket");
            var size = new FileInfo(Path.Combine(Packages, objectId + ".xml")).Length.ToString(CultureInfo.InvariantCulture);
            return new XElement(Abholung + "Bereitstellung", new XAttribute("id", ticket), new XAttribute("groesse", size),
                new XAttribute("datenart", (string)record.Attribute("bereitstellung")),
                new XElement(Abholung + "MetaInformationen",
                    new XElement(Abholung + "Meta", new XAttribute("name", "lieferticket"), ticket),
                    new XElement(Abholung + "Meta", new XAttribute("name", "anforderungsticket"), ticket),
                    new XElement(Abholung + "Meta", new XAttribute("name", "eingangsTS"), (string)record.Attribute("eingang")),
                    record.Attribute("steuernummer") == null ? null
                        : new XElement(Abholung + "Meta", new XAttribute("name", "ag-steuernummer"), (string)record.Attribute("steuernummer"))),
                new XElement(Abholung + "Datenpaket", new XElement(Abholung + "ReferenzId", objectId), new XElement(Abholung + "Groesse", size)));
        }

        private static IEnumerable<XElement> Records()
        {
            return Directory.Exists(Inbox)
                ? Directory.GetFiles(Inbox, "*.xml").OrderBy(f => f, StringComparer.Ordinal).Select(f => XDocument.Load(f).Root).OrderBy(r => (string)r.Attribute("eingang"))
                : Enumerable.Empty<XElement>();
        }

        private static XElement Rc(string code, string text)
        {
            return new XElement(V11 + "RC",
                new XElement(V11 + "Rueckgabe", new XElement(V11 + "Code", code), new XElement(V11 + "Text", text)),
                new XElement(V11 + "Stack", new XElement(V11 + "Code", code), new XElement(V11 + "Text", text)));
        }

        private static byte[] Hash(string text)
        {
            using (var sha1 = SHA1.Create())
            {
                return sha1.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }
    }
}
