/*
 * Tests sending of tax cases written straight into the data server, without Main. Each test makes
 * a data path holding a certificate and PIN. It stores a Steuerdaten document through SetData,
 * lists it to send, runs ElsterController calls, and reads status and fields back. Every helper
 * opens and disposes its own data server, so checks and controller runs never overlap on one.
 * Results are judged by the controller's integer return and by stored fields such as
 * TransferTicket, Protocol and Result. Tests that change registry settings put them back in
 * finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.Transmission.Provider;
using Lannetra.Components.ElsterController;
using Microsoft.Win32;
using Xunit;
using ErrorCode = Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ErrorCode;
using StatusIDs = Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs;

namespace Elster.Tests
{
    /// <summary>
    /// Sending stored tax cases as the host does (ElsterController on a data path), through the
    /// ERiC stand-in and its ELSTER server; the results are read back from the data server.
    /// </summary>
    public class TransmissionTests
    {
        /// <summary>
        /// Stored by NewDataPath for the copied certificate. It also opens EricTests.TestPfx in the
        /// usage-data test.
        /// </summary>
        private const string Pin = "123456";
        /// <summary>
        /// Namespace of the Elster envelope that Elster writes around each payload.
        /// </summary>
        private const string V11 = "http://www.elster.de/elsterxml/schema/v11";
        /// <summary>
        /// Namespace used to find Bereitstellung in the stored list confirmation and in the list
        /// request payload.
        /// </summary>
        private const string Abholung = "http://finkonsens.de/elster/elsterdatenabholung/v3";

        // ---- the send case families ----

        [Fact]
        public void UstvaIsSentAndItsTicketStatusAndProtocolAreStored()
        {
            var dataPath = NewDataPath(Pin);
            // No tax type is passed, so Store leaves the TaxType field as SetData wrote it.
            var guid = Store(dataPath, Case("pcbhpro", "2024", "3", Ustva("9198081508155")));

            Assert.Equal(0, Transmit(dataPath, c => c.TransmitAllSendCases()));

            Assert.Equal(StatusIDs.Successful, Status(dataPath, guid));
            var ticket = Field(dataPath, guid, "TransferTicket");
            Assert.Matches("^[0-9a-f]{32}$", ticket);
            // The ticket must appear inside the stored protocol, and SendCaseDataProvider must
            // read back the same text as the raw Protocol field.
            Assert.Contains(ticket, Field(dataPath, guid, "Protocol"));
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath))
            {
                Assert.Equal(Field(dataPath, guid, "Protocol"), new SendCaseDataProvider(new SendCaseRepository(dataServer), guid).SendingProtocol);
            }
            // The return code is stored as text, so it is compared with "0", not 0.
            Assert.Equal("0", Field(dataPath, guid, "EricReturnCode"));
        }

        [Fact]
        public void LstbIsSentThenItsProtocolIsFetchedAsAccepted()
        {
            var dataPath = NewDataPath(Pin);
            // The tax type LStB is set explicitly. After the first pass the case waits for its
            // protocol instead of being done.
            var guid = Store(dataPath, Case("logepro", "2024", "1013112", Lstb()), "LStB");

            Assert.Equal(0, Transmit(dataPath, c => c.TransmitAllSendCases()));
            Assert.Equal(StatusIDs.WaitingForProtocol, Status(dataPath, guid));
            var ticket = Field(dataPath, guid, "TransferTicket");
            // The stored data is the sent document, stamped with its ticket.
            Assert.Contains("<TransferTicket>" + ticket + "</TransferTicket>", Field(dataPath, guid, "Data"));

            // The outbox pass collects the protocol. Single throws unless exactly one DatenTeil
            // with a code attribute exists, and that one must carry this case's ticket.
            Assert.Equal(0, Transmit(dataPath, c => c.TransmitAllSendCasesFromOutbox()));
            Assert.Equal(StatusIDs.Successful, Status(dataPath, guid));
            var protocol = XDocument.Parse(Field(dataPath, guid, "Protocol"));
            Assert.Equal(ticket, protocol.Descendants().Single(e => e.Name.LocalName == "DatenTeil" && e.Attribute("code") != null).Attribute("transferTicket").Value);
        }

        [Fact]
        public void ElstamChangeListIsFetchedAndThenConfirmed()
        {
            var dataPath = NewDataPath(Pin);
            // Registration is sent with TransmitElstam by GUID string; its ticket is what the
            // later list request asks for.
            var registration = Store(dataPath, Case("logepro", "2024", "1", ElstamRegistration()), "ElstamAn");
            Assert.Equal(0, Transmit(dataPath, c => c.TransmitElstam(registration.ToString())));
            var ticket = Field(dataPath, registration, "TransferTicket");

            // The list request names the registration ticket as anforderungsticket, so the server
            // returns the list for that registration.
            var list = Store(dataPath, Case("logepro", "2024", "1", ElstamListRequest(ticket)), "ElstamAenListAbh");
            Assert.Equal(0, Transmit(dataPath, c => c.TransmitElstam(list.ToString())));
            Assert.Equal(StatusIDs.Successful, Status(dataPath, list));
            var confirmation = Field(dataPath, list, "ElstamListenabhBest");
            // The stored confirmation must hold exactly one Bereitstellung, and its id must be the
            // registration ticket.
            Assert.Equal(ticket, XDocument.Parse(confirmation).Descendants((XNamespace)Abholung + "Bereitstellung").Single().Attribute("id").Value);

            // The user confirms the list: the adaptor marks the case and sends it again.
            SetStatus(dataPath, list, StatusIDs.ConfirmError);
            Assert.Equal(0, Transmit(dataPath, c => c.TransmitElstam(list.ToString())));
            Assert.Equal(StatusIDs.Successful, Status(dataPath, list));
            // The server record for the ticket gets an abgeholt attribute only after the
            // confirmation is sent.
            Assert.NotNull(ServerRecord(ticket).Attribute("abgeholt"));
        }

        [Fact]
        public void UsageDataOfASentCaseGoOnlyToTheConfiguredAddress()
        {
            var dataPath = NewDataPath(Pin);
            // Overwrites the certificate NewDataPath copied with the TestPfx bytes, whose RawData
            // the last check compares.
            File.WriteAllBytes(Path.Combine(dataPath, "firma.pfx"), Convert.FromBase64String(EricTests.TestPfx));
            var guid = Store(dataPath, Case("pcbhpro", "2024", "3", Ustva("9198081508155")));
            var port = FreePort();
            using (var listener = new HttpListener())
            using (var permission = Registry.CurrentUser.CreateSubKey(@"Software\Tallatix\Telemetry"))
            using (var options = Registry.CurrentUser.CreateSubKey(@"Software\Tallatix\Elektronische Steueranmeldung\Optionen"))
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // The request is awaited before sending so the first POST to the prefix is caught.
                var request = listener.GetContextAsync();
                permission.SetValue("UserPermission", "1");
                options.SetValue("InfoIdUrl", "http://127.0.0.1:" + port + "/statselster.php");
                // The values are removed even if sending fails, so later tests post no usage data.
                try
                {
                    Assert.Equal(0, Transmit(dataPath, c => c.TransmitAllSendCases()));
                    Assert.True(request.Wait(TimeSpan.FromSeconds(20)));
                }
                finally
                {
                    permission.DeleteValue("UserPermission");
                    options.DeleteValue("InfoIdUrl");
                }

                string body;
                using (var reader = new StreamReader(request.Result.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }
                // Closing the response answers the sender so it does not wait for a reply.
                request.Result.Response.Close();
                Assert.Equal("POST", request.Result.Request.HttpMethod);
                Assert.Contains("tid=UStVA", body);
                Assert.Contains("send_guid=" + guid, body);
                Assert.Contains("tticket=" + Field(dataPath, guid, "TransferTicket"), body);
                // The key of this certificate has a '+' in its first 40 Base64 characters.
                var key = Convert.ToBase64String(new X509Certificate2(Convert.FromBase64String(EricTests.TestPfx), Pin).RawData);
                // UrlDecode turns an unencoded '+' into a space. The pkey value must still end
                // with the first 40 Base64 characters of the certificate's RawData, which holds
                // only if the '+' arrived encoded.
                Assert.EndsWith(key.Substring(0, 40), WebUtility.UrlDecode(body.Split('&').Single(p => p.StartsWith("pkey=")).Substring(5)));
            }
        }

        // ---- failures ----

        [Fact]
        public void PlausibilityErrorIsStoredAsResult()
        {
            var dataPath = NewDataPath(Pin);
            // A five-digit tax number fails the plausibility check. The case ends in Error, the
            // message and subcode go to Result, and TransferTicket stays an empty string, not
            // null.
            var guid = Store(dataPath, Case("pcbhpro", "2024", "3", Ustva("12345")));

            Assert.NotEqual(0, Transmit(dataPath, c => c.TransmitAllSendCases()));

            Assert.Equal(StatusIDs.Error, Status(dataPath, guid));
            var result = Field(dataPath, guid, "Result");
            Assert.Contains("Die Steuernummer muss aus 13 Ziffern bestehen.", result);
            Assert.Contains("Subcode: 610001035", result);
            Assert.Equal(string.Empty, Field(dataPath, guid, "TransferTicket"));
        }

        [Fact]
        public void WrongPinSendsNothingAndLeavesTheCaseReady()
        {
            // The stored PIN does not match the copied certificate. The controller returns
            // 610201106, nothing is stored as a result, and the case stays Ready.
            var dataPath = NewDataPath("654321");
            var guid = Store(dataPath, Case("pcbhpro", "2024", "3", Ustva("9198081508155")));

            Assert.Equal(610201106, Transmit(dataPath, c => c.TransmitAllSendCases()));

            Assert.Equal(StatusIDs.Ready, Status(dataPath, guid));
            Assert.Equal(string.Empty, Field(dataPath, guid, "Result"));
        }

        [Fact]
        public void CaseStaysReadyWhileTheServerCannotBeReachedAndIsSentLater()
        {
            var dataPath = NewDataPath(Pin);
            var guid = Store(dataPath, Case("pcbhpro", "2024", "3", Ustva("9198081508155")));
            // The server folder setting names a file, so the ELSTER server cannot take the data.
            var blocked = Path.Combine(TestEnvironment.NewFolder("server"), "blocked");
            File.WriteAllText(blocked, string.Empty);
            using (var options = Registry.LocalMachine.CreateSubKey(TestEnvironment.ElsterKey + @"\Optionen"))
            {
                // The old value is kept to restore afterwards. If it is null the value did not
                // exist, so finally deletes it.
                var server = options.GetValue("ElsterServer");
                options.SetValue("ElsterServer", blocked);
                try
                {
                    // Two passes fail with the same code, so a failed attempt leaves the case
                    // sendable and repeatable.
                    Assert.Equal(610101278, Transmit(dataPath, c => c.TransmitAllSendCases()));
                    Assert.Equal(610101278, Transmit(dataPath, c => c.TransmitAllSendCases()));
                    Assert.Equal(StatusIDs.Ready, Status(dataPath, guid));
                    Assert.Equal(string.Empty, Field(dataPath, guid, "Result"));
                }
                finally
                {
                    if (server == null)
                        options.DeleteValue("ElsterServer");
                    else
                        options.SetValue("ElsterServer", server);
                }
            }

            // With the setting restored, the same case goes through on the next pass.
            Assert.Equal(0, Transmit(dataPath, c => c.TransmitAllSendCases()));
            Assert.Equal(StatusIDs.Successful, Status(dataPath, guid));
        }

        // ---- helpers ----

        private static int Transmit(string dataPath, Func<ElsterController, int> transmit)
        {
            // The controller gets an empty first argument and the data path, and is disposed right
            // after the one call.
            using (var controller = new ElsterController(string.Empty, dataPath))
            {
                return transmit(controller);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read from LocalEndpoint
            // and released by Stop.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>A data path whose ELSTER configuration holds the certificate with the given PIN.</summary>
        private static string NewDataPath(string pin)
        {
            var dataPath = TestEnvironment.NewFolder("transmission");
            // Copied as firma.pfx, the file name the usage-data test overwrites.
            var certificate = Path.Combine(dataPath, "firma.pfx");
            File.Copy(TestEnvironment.CertificateFile(), certificate);
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath))
            {
                var config = ConfigDataProvider.Create(dataServer);
                config.SetSoftwareCertificates(new[] { new XElement("HistoryItem", certificate) });
                config.Pin = pin;
                config.Save(dataServer);
            }
            return dataPath;
        }

        /// <summary>Stores the case as the adaptor does and lists it to send.</summary>
        private static Guid Store(string dataPath, string steuerdaten, string taxType = null)
        {
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath))
            {
                string guidXml = null;
                var errorCode = default(ErrorCode);
                string errorText = null;
                // GetTaxCase with empty strings stores the Steuerdaten. guidXml receives an
                // element whose GUID child names the new case. errorCode must be Success.
                dataServer.SetData(ElsterDbDeclarations.DataProviderActionType.GetTaxCase, string.Empty, ref guidXml, string.Empty, steuerdaten, ref errorCode, ref errorText);
                Assert.Equal(ErrorCode.Success, errorCode);
                var guid = XElement.Parse(guidXml).Element("GUID").Value;
                if (taxType != null)
                {
                    // Only LStB and ELSTAM cases pass a tax type here; others keep what SetData
                    // stored.
                    dataServer.SetSingleTaxDataField(guid, "TaxType", taxType, ref errorCode, ref errorText);
                }
                // Lists the case so the controller's transmit calls pick it up.
                dataServer.SetListOfSendCases(guid);
                return new Guid(guid);
            }
        }

        private static string Field(string dataPath, Guid guid, string field)
        {
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath))
            {
                return DataServerProvider.GetField(dataServer, guid, field);
            }
        }

        private static StatusIDs Status(string dataPath, Guid guid)
        {
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath))
            {
                return DataServerProvider.GetStatus(dataServer, guid);
            }
        }

        private static void SetStatus(string dataPath, Guid guid, StatusIDs status)
        {
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath))
            {
                var errorCode = default(ErrorCode);
                string errorText = null;
                // Stands for the user confirming the ELSTAM list; the third argument is left null.
                dataServer.SetStatus(guid.ToString(), status, null, ref errorCode, ref errorText);
            }
        }

        /// <summary>What the ELSTER server stand-in keeps for a transfer ticket (in the folder its setting names).</summary>
        private static XElement ServerRecord(string ticket)
        {
            // Registry.GetValue gives null when the key or value is missing, which falls back to
            // the ElsterServer folder under TestEnvironment.DataDir.
            var server = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + TestEnvironment.ElsterKey + @"\Optionen", "ElsterServer", null) as string
                         ?? Path.Combine(TestEnvironment.DataDir, "ElsterServer");
            // The record for a ticket is the file Eingang/<ticket>.xml in that folder.
            return XDocument.Load(Path.Combine(server, "Eingang", ticket + ".xml")).Root;
        }

        private static string Case(string program, string year, string code, string elster)
        {
            // Every call puts a new company GUID in LX_Elsa. KorbInfo's Year and Code set the
            // case's period, and DateSupplied is the current local time as yyyyMMddHHmmss.
            return "<Steuerdaten><Verwaltung>" +
                   "<Konfiguration><PgmName>" + program + "</PgmName><PgmID>" + program + "</PgmID><AppTitle>Test</AppTitle><Materialnummer>09002</Materialnummer></Konfiguration>" +
                   "<Parameter><Testmerker>700000004</Testmerker></Parameter>" +
                   "<LX_Elsa><FirmaGuid>" + Guid.NewGuid() + "</FirmaGuid><FirmaId>7</FirmaId><Firma1>Muster GmbH</Firma1>" +
                   "<SteuerNr>9198081508155</SteuerNr><BundesLand>1</BundesLand></LX_Elsa>" +
                   "<IF_Vars><IFSenderName>Muster GmbH</IFSenderName><IFSenderOrt>München</IFSenderOrt></IF_Vars>" +
                   "<KorbInfo><Guid /><Status>Ready</Status><DateDelivered /><DateSupplied>" + DateTime.Now.ToString("yyyyMMddHHmmss") + "</DateSupplied>" +
                   "<Year>" + year + "</Year><Code>" + code + "</Code></KorbInfo></Verwaltung>" +
                   "<RealData>" + elster + "</RealData></Steuerdaten>";
        }

        private static string Elster(string empfaenger, string nutzdaten)
        {
            // empfaenger and nutzdaten are inserted as raw XML, so callers pass complete elements.
            return "<Elster xmlns=\"" + V11 + "\"><DatenTeil><Nutzdatenblock><NutzdatenHeader version=\"11\">" +
                   "<NutzdatenTicket>1</NutzdatenTicket>" + empfaenger +
                   "<Hersteller><ProduktName>Test</ProduktName><ProduktVersion>24.1</ProduktVersion></Hersteller></NutzdatenHeader>" +
                   "<Nutzdaten>" + nutzdaten + "</Nutzdaten></Nutzdatenblock></DatenTeil></Elster>";
        }

        private static string Ustva(string taxNumber)
        {
            // The tax number is inserted unescaped; the plausibility test passes a five-digit one
            // to provoke the error.
            return Elster("<Empfaenger id=\"F\">9198</Empfaenger>",
                "<Anmeldungssteuern xmlns=\"http://finkonsens.de/elster/elsteranmeldung/ustva/v2024\" version=\"2024\">" +
                "<Steuerfall><Umsatzsteuervoranmeldung><Jahr>2024</Jahr><Zeitraum>03</Zeitraum><Steuernummer>" + taxNumber +
                "</Steuernummer><Kz81>1000</Kz81></Umsatzsteuervoranmeldung></Steuerfall></Anmeldungssteuern>");
        }

        private static string Lstb()
        {
            return Elster("<Empfaenger id=\"L\">9</Empfaenger>",
                "<Lohnsteuerbescheinigung xmlns=\"http://finkonsens.de/rms/elo/lstb/v202401\"><KmId>1-2-3-4-5-6-7-P-1</KmId>" +
                "<Ordnungsmerkmal>OM1</Ordnungsmerkmal><Familienname><Name>Muster</Name><Vorname>Max</Vorname></Familienname>" +
                "</Lohnsteuerbescheinigung>");
        }

        private static string ElstamRegistration()
        {
            return Elster("<Empfaenger id=\"L\">9</Empfaenger>",
                "<ArbeitnehmerAnmeldenRequest xmlns=\"http://www.elster.de/elo2/datenuebermittler/ArbeitnehmerAnmeldenRequest/2015\">" +
                "<IdNr>12345678903</IdNr></ArbeitnehmerAnmeldenRequest>");
        }

        private static string ElstamListRequest(string ticket)
        {
            // The ticket goes into the anforderungsticket attribute unescaped.
            return Elster("<Empfaenger id=\"L\">9</Empfaenger>",
                "<Datenabholung xmlns=\"" + Abholung + "\" version=\"31\"><Anfrage anforderungsticket=\"" + ticket + "\" agstnr=\"9198081508155\" /></Datenabholung>");
        }
    }
}
