/*
 * Loads one send case by its guid from an ISendCaseRepository and exposes its data as properties.
 * The constructor parses the whole tax case XML once and keeps the single child of RealData as the
 * payload. Most properties read their value from that XML or from the repository on first access
 * and cache it. Others, such as ApplicationName, ProgramVersion, Taxonomy and
 * CertificateProperties, are worked out again on every access. Type combines TaxType with State
 * and Confirmation, and ApplicationId selects the registry paths that ProgramVersion and
 * ProgramIdForLexStat read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.Transmission;
using Lannetra.Components.Elster.TransmissionInterfaces;
using ApplicationId = Lannetra.Components.Elster.TransmissionInterfaces.ApplicationId;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterUtilities;
using Options = Lannetra.Components.ElsterUtilities.Options;
using TaxType = Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.TaxType;

namespace Lannetra.Components.Elster.Transmission.Provider
{
    /// <summary>
    /// <see cref="ISendCaseDataProvider" />
    /// </summary>
    public class SendCaseDataProvider : ISendCaseDataProvider
    {
        /// <summary>
        /// Elements inside the payload are namespace-qualified, so lookups on _sendCase use these
        /// namespaces. Lookups on _taxCaseData use unqualified names.
        /// </summary>
        private static readonly XNamespace ElsterNs = "http://www.elster.de/elsterxml/schema/v11";
        private static readonly XNamespace EBilanzNs = "http://rzf.fin-nrw.de/RMS/EBilanz/2016/XMLSchema";
        private static readonly XNamespace EBilanzXbrlNs = "http://www.xbrl.org/2003/instance";

        /// <summary>
        /// The whole parsed tax case document; _sendCase is one element inside it.
        /// </summary>
        private readonly XDocument _taxCaseData;
        private readonly ISendCaseRepository _repository;
        private readonly XElement _sendCase;

        /// <summary>
        /// Lazy caches, where null means "not read yet". A property whose lookup throws leaves its
        /// cache null, so the next access tries again.
        /// </summary>
        private TaxType? _taxType;
        private int? _taxablePeriod;
        private IProviderInfo _dataProvider;
        private ApplicationId? _applicationId;

        private bool? _isTestCase;
        private bool? _isOnlyValidationNoTransmission;

        private SendCaseState? _state;
        private string _sendingProtocol;
        private string _transferTicket;
        private string _productName;
        private Version _version;
        private SendCaseType? _type;
        private string _company;
        private ITaxablePeriodDetails _taxablePeriodDetails;
        private string _taxId;
        private string _confirmation;
        private Guid? _companyGuid;
        private FederalState? _federalState;

        public SendCaseDataProvider(ISendCaseRepository repository, Guid guid)
        {
            _repository = repository;
            // The XML is parsed here, not lazily. Malformed XML, or a RealData that is missing or
            // has more than one child element, makes the constructor throw. _taxCaseData must be
            // set before GetPayload reads it.
            _taxCaseData = GetTaxCaseData(_repository, guid);
            _sendCase = GetPayload(_taxCaseData);
            Guid = guid;
        }

        public Guid Guid { get; private set; }

        /// <summary>
        /// The repository is asked only on first access; later calls return the cached value.
        /// </summary>
        public TaxType TaxType => (_taxType ?? (_taxType = _repository.GetTaxType(Guid))).Value;

        /// <summary>
        /// State and Confirmation are passed as delegates, so they are read only for Wage and
        /// ElstamAenListAbh cases. A VatAdvance case, for example, never fetches the confirmation
        /// from the repository.
        /// </summary>
        public SendCaseType Type => (_type ?? (_type = GetSendingType(TaxType, () => IsLstbProtocolSending(State), () => IsElstamConfirmation(Confirmation)))).Value;

        /// <summary>
        /// <see cref="ISendCaseDataProvider" />
        /// </summary>
        public SendCaseState State
        {
            get
            {
                if (!_state.HasValue)
                {
                    // Status must occur exactly once. An unknown raw value throws in
                    // GetStateFromString, and _state stays unset.
                    var state = GetRawState(_taxCaseData);
                    _state = GetStateFromString(state);
                }
                return _state.Value;
            }
        }

        /// <summary>
        /// <see cref="ISendCaseDataProvider" />
        /// </summary>
        public string Payload => _sendCase.ToString();

        /// <summary>
        /// <see cref="ISendCaseDataProvider" />
        /// </summary>
        public int TaxablePeriod => (_taxablePeriod ?? (_taxablePeriod = Convert.ToInt32(GetTaxablePeriod(_taxCaseData), CultureInfo.InvariantCulture))).Value;

        public IProviderInfo DataProvider
        {
            get
            {
                if (_dataProvider is null)
                {
                    // IF_Vars must occur exactly once. Any sender child element that is missing
                    // becomes an empty string in TransformToDataProvider.
                    var dataProvider = GetDataProviderTaxDataHeader(_taxCaseData);

                    var name = dataProvider.Element("IFSenderName");
                    var street = dataProvider.Element("IFSenderStrasse");
                    var zipCode = dataProvider.Element("IFSenderPlz");
                    var city = dataProvider.Element("IFSenderOrt");
                    var phoneNumber = dataProvider.Element("IFSenderTel");
                    var email = dataProvider.Element("IFSenderEmail");
                    _dataProvider = TransformToDataProvider(name, street, zipCode, city, phoneNumber, email);
                }
                return _dataProvider;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly")]
        public ApplicationId ApplicationId
        {
            get
            {
                if (!_applicationId.HasValue)
                {
                    // The match is exact and case-sensitive. A name not listed throws and is not
                    // cached, so each later access throws again.
                    switch (GetPgmName(_taxCaseData))
                    {
                        case "logepro":
                            _applicationId = ApplicationId.Loge;
                            break;

                        case "loge32":
                            _applicationId = ApplicationId.LogeOffice;
                            break;

                        case "pcbhpro":
                            _applicationId = ApplicationId.Pcbh;
                            break;

                        case "pcbh32":
                            _applicationId = ApplicationId.PcbhOffice;
                            break;

                        case "qbw32":
                            _applicationId = ApplicationId.Qbw32;
                            break;

                        default:
                            throw new ArgumentOutOfRangeException("Application id", "Invalid application id");
                    }
                }
                return _applicationId.Value;
            }
        }

        /// <summary>
        /// Not cached; the Konfiguration/PgmID element is looked up again on each access.
        /// </summary>
        public string ApplicationName => GetPgmId(_taxCaseData);

        /// <summary>
        /// <see cref="ISendCaseDataProvider" />
        /// </summary>
        public string ProgramIdForLexStat => GetProgramIdForLexStatFromAppId(ApplicationId);

        public string ProgramTitle => GetAppTitle(_taxCaseData);

        public Version ProgramVersion
        {
            get
            {
                // Not cached, so every access resolves ApplicationId and reads the registry again.
                // A missing or unparseable Version value yields null instead of an exception.
                var regPath = GetRegPathFromAppId(ApplicationId);
                if (string.IsNullOrEmpty(regPath))
                {
                    return null;
                }

                var regVersion = RegUtil.GetRegValue<string>(Path.Combine(regPath, "Version"), string.Empty);
                return !Version.TryParse(regVersion, out var version) ? null : version;
            }
        }

        /// <summary>
        /// <see cref="ISendCaseDataProvider" />
        /// </summary>
        public bool IsTestCase
        {
            get
            {
                if (!_isTestCase.HasValue)
                {
                    // Either the global option or a non-empty Testmerker in the data makes the
                    // case a test case. The result is fixed after the first read.
                    _isTestCase = IsTestmerkerDefinedForSendCase();
                }
                return _isTestCase.Value;
            }
        }

        /// <summary>
        /// <see cref="ISendCaseDataProvider" />
        /// </summary>
        public bool IsOnlyValidationNoTransmission
        {
            get
            {
                if (!_isOnlyValidationNoTransmission.HasValue)
                {
                    _isOnlyValidationNoTransmission = IsOnlyValidationNoTransmissionDefinedForSendCase();
                }
                return _isOnlyValidationNoTransmission.Value;
            }
        }

        /// <summary>
        /// <see cref="ISendCaseDataProvider" />
        /// </summary>
        public string SendingProtocol
        {
            get
            {
                if (_sendingProtocol is null)
                {
                    // An empty result is stored as null, so an empty protocol is fetched from the
                    // repository again on the next access.
                    var sentData = _repository.GetSendingProtocolFromDataServer(Guid);
                    _sendingProtocol = string.IsNullOrEmpty(sentData) ? null : sentData;
                }

                return _sendingProtocol;
            }
        }

        /// <summary>
        /// <see cref="ISendCaseDataProvider" />
        /// </summary>
        public string TransferTicket
        {
            get
            {
                if (_transferTicket is null)
                {
                    // As with SendingProtocol, an empty ticket leaves the cache null and is
                    // requested again later.
                    var ticket = _repository.GetTransferTicket(Guid);
                    _transferTicket = string.IsNullOrEmpty(ticket) ? null : ticket;
                }

                return _transferTicket;
            }
        }

        /// <summary>
        /// First() takes the first ProduktName anywhere in the payload and throws if there is none.
        /// </summary>
        public string ProductName => _productName ?? (_productName = GetProductName(_sendCase));

        public Version ProductVersion
        {
            get
            {
                if (_version is null)
                {
                    var rawData = GetRawProductVersion(_sendCase);
                    // Version.Parse throws on malformed text, and the cache then stays null.
                    _version = Version.Parse(rawData);
                }
                return _version;
            }
        }

        public Guid CompanyGuid
        {
            get
            {
                if (!_companyGuid.HasValue)
                {
                    var guid = GetCompanyGuid(_taxCaseData);
                    // An empty FirmaGuid element gives Guid.Empty. A missing or repeated element
                    // makes Single throw, and non-GUID text makes Guid.Parse throw.
                    _companyGuid = string.IsNullOrEmpty(guid) ? Guid.Empty : Guid.Parse(guid);
                }
                return _companyGuid.Value;
            }
        }

        public string Company => _company ?? (_company = GetCompany(_taxCaseData));

        /// <summary>
        /// Reading this forces TaxType (a repository call) and TaxablePeriod (parsing the year)
        /// before the period details are built.
        /// </summary>
        public ITaxablePeriodDetails TaxablePeriodDetails => _taxablePeriodDetails ?? (_taxablePeriodDetails = GetTaxablePeriodDetails(TaxType, _taxCaseData, TaxablePeriod));

        public string TaxId => _taxId ?? (_taxId = GetTaxId(_taxCaseData));

        /// <summary>
        /// The ?? cache only holds a non-null result, so a null from the repository is requested
        /// again on every access.
        /// </summary>
        public string Confirmation => _confirmation ?? (_confirmation = _repository.ElstamListenabhBest(Guid));

        public string Taxonomy
        {
            get
            {
                // Exactly one xbrl element must sit under EBilanz; otherwise Single throws. The
                // result is not cached.
                var eBilanz = _sendCase.Descendants(EBilanzNs + "EBilanz").Descendants(EBilanzXbrlNs + "xbrl").Single();

                var attributes = eBilanz.Attributes().ToList();
                
                // Map entries are checked in map order. The first entry whose Item1 equals the
                // value of any xbrl attribute, namespace declarations included, gives the
                // taxonomy. With no match the result is null.
                return TaxonomyMap.Get()
                    .Where(taxonomy => attributes.Any(a => a.Value.Equals(taxonomy.Item1)))
                    .Select(taxonomy => taxonomy.Item2)
                    .FirstOrDefault();
            }
        }

        public string MaterialNumber => GetMaterialNumber(_taxCaseData);

        public FederalState FederalState
        {
            get
            {
                if (!_federalState.HasValue)
                {
                    var federalState = GetFederalStateId(_taxCaseData);
                    // Enum.Parse accepts a member name or a numeric string. An empty BundesLand
                    // arrives here as "-1".
                    _federalState = (FederalState)Enum.Parse(typeof(FederalState), federalState);
                }
                return _federalState.Value;
            }
        }

        /// <summary>
        /// <see cref="ISendCaseDataProvider" />
        /// </summary>
        public bool ProviderIsCompany => _repository.ProviderIsCompany;

        /// <summary>
        /// <see cref="ISendCaseDataProvider" />
        /// </summary>
        public bool IsElstamMonthlyRetrieval => TaxType == TaxType.ElstamAenListAbh && GetIsElstamMonthlyRetrieval(_sendCase);

        public ICertificateProperties CertificateProperties => _repository.GetCertificateProperties(Guid);

        /// <summary>
        /// Not static, because it reads the instance's tax case data.
        /// </summary>
        private bool IsTestmerkerDefinedForSendCase() => Options.TestmerkerActivated || !TestmerkerIsNotDefined(GetTestmerkerFromSendingData(_taxCaseData));

        private static bool IsOnlyValidationNoTransmissionDefinedForSendCase() => Options.OnlyValidationNoTransmission;

        private static SendCaseState GetStateFromString(string state)
        {
            switch (state)
            {
                // A confirmation the user gave that still has to be sent.
                case "ConfirmError":
                case "Ready":
                    return SendCaseState.Ready;

                case "Delayed":
                // Delayed and WaitingForProtocol are folded into one state. A Wage case in either
                // raw state is classed as LstBProtocol by GetSendingType.
                case "WaitingForProtocol":
                    return SendCaseState.WaitingForProtocol;

                case "Accepted":
                case "Successful":
                    return SendCaseState.Accepted;

                case "Rejected":
                    return SendCaseState.Rejected;

                // Any raw status outside the listed strings is rejected instead of being mapped to
                // a default state.
                default:
                    throw new ArgumentOutOfRangeException(nameof(state));
            }
        }

        private static string GetCompany(XContainer sendingData) => sendingData.Descendants("Firma1").Single().Value;

        private static string GetTaxId(XContainer sendingData) => sendingData.Descendants("SteuerNr").Single().Value;

        /// <summary>
        /// The period details are resolved in three steps. First, if KorbInfo/Code parses,
        /// TaxablePeriodDetails.Create is tried. If that code is -1 or Create returns null,
        /// IFZeitraumWahl and IFZeitraumArt are used, but only when both are present. Otherwise the
        /// result is a Year period with code -1. Example: Code "x" gives -1; Wahl "3" and Art "2"
        /// then give the TaxablePeriodType whose value is 2, with code 3.
        /// </summary>
        private static ITaxablePeriodDetails GetTaxablePeriodDetails(TaxType taxType, XContainer sendingData, int year)
        {
            ITaxablePeriodDetails taxablePeriod = null;
            var code = GetTaxablePeriodCode(sendingData);
            if (code != -1)
            {
                taxablePeriod = global::Lannetra.Components.Elster.Transmission.TaxablePeriodDetails.Create(taxType, code, year);
            }
            if (taxablePeriod is null)
            {
                code = GetTaxablePeriodCode2(sendingData);
                var taxPeriodType = GetRawTaxablePeriodType2(sendingData);
                if (code != -1 && taxPeriodType != -1)
                {
                    // Enum.Parse on a numeric string returns that underlying value, whether or not
                    // a member is defined for it.
                    taxablePeriod = new TaxablePeriodDetails((TaxablePeriodType)Enum.Parse(typeof(TaxablePeriodType), Convert.ToString(taxPeriodType, CultureInfo.InvariantCulture)), code, year);
                }
            }
            return taxablePeriod ?? new TaxablePeriodDetails(TaxablePeriodType.Year, -1, year);
        }

        /// <summary>
        /// Text that does not parse becomes -1, but KorbInfo and its Code must each occur exactly
        /// once or Single throws.
        /// </summary>
        private static int GetTaxablePeriodCode(XContainer sendingData) => int.TryParse(sendingData.Descendants("KorbInfo").Single().Descendants("Code").Single().Value, out int number) ? number : -1;

        private static int GetTaxablePeriodCode2(XContainer sendingData)
        {
            // A missing or empty element gives -1, while non-numeric text makes Convert.ToInt32
            // throw. SingleOrDefault throws if the element occurs twice.
            var element = sendingData.Descendants("IFZeitraumWahl").SingleOrDefault();
            return element is null || string.IsNullOrEmpty(element.Value)
                ? -1
                : Convert.ToInt32(element.Value, CultureInfo.InvariantCulture);
        }

        private static int GetRawTaxablePeriodType2(XContainer sendingData)
        {
            var element = sendingData.Descendants("IFZeitraumArt").SingleOrDefault();
            return element is null || string.IsNullOrEmpty(element.Value)
                ? -1
                : Convert.ToInt32(element.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This is a plain substring test on the raw confirmation text; the text is not parsed as
        /// XML. An Empfangsbestaetigung alone is enough, while a PostfachBestaetigung also needs
        /// Bereitstellungen.
        /// </summary>
        private static bool IsElstamConfirmation(string confirmation)
        {
            if (string.IsNullOrEmpty(confirmation))
            {
                return false;
            }

            return confirmation.Contains("<Empfangsbestaetigung")
                   || (confirmation.Contains("<PostfachBestaetigung")
                       && confirmation.Contains("<Bereitstellungen"));
        }

        private static SendCaseType GetSendingType(TaxType taxType, Func<bool> isLstbProtocol, Func<bool> isElstamConfirmation)
        {
            switch (taxType)
            {
                case TaxType.VatAdvance:
                    return SendCaseType.UstVa;

                case TaxType.Ustdv:
                    return SendCaseType.UstDv;

                case TaxType.Salespitched:
                    return SendCaseType.Zm;

                case TaxType.Lsta:
                    return SendCaseType.LstA;

                case TaxType.Wage:
                    // The delegate is evaluated only here, which reads State; a Wage case waiting
                    // for its protocol becomes LstBProtocol.
                    return isLstbProtocol()
                        ? SendCaseType.LstBProtocol
                        : SendCaseType.LstB;

                case TaxType.VatReturn:
                    return SendCaseType.UstE;

                // Tax types that no send case transmits give no send case type.
                case TaxType.Corporate:
                    return SendCaseType.Default;

                case TaxType.Trading:
                    return SendCaseType.Default;

                case TaxType.EALValuation:
                    return SendCaseType.Default;

                case TaxType.EStAnlageVorsorgeaufwand:
                    return SendCaseType.Default;

                case TaxType.EBilanz:
                    return SendCaseType.Ebalance;

                case TaxType.Eueronline:
                    return SendCaseType.EueR;

                case TaxType.CapitalYieldTax:
                    return SendCaseType.Default;

                case TaxType.ElstamAn:
                    return SendCaseType.ElstamAn;

                case TaxType.ElstamAb:
                    return SendCaseType.ElstamAb;

                case TaxType.ElstamUm:
                    return SendCaseType.ElstamUm;

                case TaxType.ElstamAenListAbh:
                    // Only this branch fetches Confirmation through the delegate.
                    return isElstamConfirmation()
                        ? SendCaseType.ElstamAenListAbhConfirmation
                        : SendCaseType.ElstamAenListAbh;

                case TaxType.Other:
                    return SendCaseType.Default;

                default:
                    // Any TaxType not listed throws, so a new enum member needs its own case here.
                    throw new ArgumentOutOfRangeException(nameof(taxType), "Invalid TaxType");
            }
        }

        /// <summary>
        /// Year is used unless it is "-1". Then the first four characters of DateDelivered are
        /// used, and then those of DateSupplied. A value of four characters or fewer counts as
        /// missing, so the result can still be "-1", which TaxablePeriod turns into -1.
        /// </summary>
        private static string GetTaxablePeriod(XContainer sendingData)
        {
            var zeitraum = sendingData.Descendants("KorbInfo").Elements("Year").Single().Value;
            if (zeitraum == "-1")
            {
                zeitraum = sendingData.Descendants("KorbInfo").Elements("DateDelivered").Single().Value;
                zeitraum = zeitraum.Length > 4 ? zeitraum.Substring(0, 4) : "-1";
            }
            if (zeitraum == "-1")
            {
                zeitraum = sendingData.Descendants("KorbInfo").Elements("DateSupplied").Single().Value;
                zeitraum = zeitraum.Length > 4 ? zeitraum.Substring(0, 4) : "-1";
            }
            return zeitraum;
        }

        private static string GetPgmName(XContainer sendingData) => sendingData.Descendants("Konfiguration").Elements("PgmName").Single().Value;

        private static string GetPgmId(XContainer sendingData) => sendingData.Descendants("Konfiguration").Elements("PgmID").Single().Value;

        /// <summary>
        /// For the office variants, the shared office key wins when its Version value is non-empty.
        /// Otherwise the product's own key is used.
        /// </summary>
        private static string GetRegPathFromAppId(ApplicationId appId)
        {
            switch (appId)
            {
                case ApplicationId.Loge:
                    return @"HKLM\Software\Tallatix\Installiert\lohn + gehalt pro";

                case ApplicationId.Pcbh:
                    return @"HKLM\Software\Tallatix\Installiert\buchhalter pro";

                case ApplicationId.LogeOffice:
                {
                    var regPath = @"HKLM\Software\Tallatix\Installiert\office";
                    if (string.IsNullOrEmpty(RegUtil.GetRegValue<string>(Path.Combine(regPath, "Version"), string.Empty)))
                    {
                        regPath = @"HKLM\Software\Tallatix\Installiert\loge32";
                    }
                    return regPath;
                }

                case ApplicationId.PcbhOffice:
                {
                    var regPath = @"HKLM\Software\Tallatix\Installiert\office";
                    if (string.IsNullOrEmpty(RegUtil.GetRegValue<string>(Path.Combine(regPath, "Version"), string.Empty)))
                    {
                        regPath = @"HKLM\Software\Tallatix\Installiert\pcbh32";
                    }
                    return regPath;
                }

                case ApplicationId.Qbw32:
                    return @"HKLM\Software\Tallatix\Installiert\qbw32";

                default:
                    throw new ArgumentOutOfRangeException(nameof(appId), appId, null);
            }
        }

        /// <summary>
        /// Uses the same office Version check as GetRegPathFromAppId, so the id returned matches
        /// the registry path that ProgramVersion reads. The registry is queried separately on each
        /// call.
        /// </summary>
        private static string GetProgramIdForLexStatFromAppId(ApplicationId appId)
        {
            switch (appId)
            {
                case ApplicationId.Loge:
                    return "lohn + gehalt pro";

                case ApplicationId.Pcbh:
                    return "buchhalter pro";

                case ApplicationId.LogeOffice:
                    return string.IsNullOrEmpty(RegUtil.GetRegValue<string>(@"HKLM\Software\Tallatix\Installiert\office\Version", string.Empty))
                        ? "loge32"
                        : "office";

                case ApplicationId.PcbhOffice:
                    return string.IsNullOrEmpty(RegUtil.GetRegValue<string>(@"HKLM\Software\Tallatix\Installiert\office\Version", string.Empty))
                        ? "pcbh32"
                        : "office";

                case ApplicationId.Qbw32:
                    return "qbw32";

                default:
                    throw new ArgumentOutOfRangeException(nameof(appId), appId, null);
            }
        }

        private static string GetAppTitle(XContainer sendingData) => sendingData.Descendants("Konfiguration").Elements("AppTitle").Single().Value;

        private static string GetRawState(XContainer sendingData) => sendingData.Descendants("Status").Single().Value;

        /// <summary>
        /// First() throws when the payload has no ProduktVersion element.
        /// </summary>
        private static string GetRawProductVersion(XContainer sendCase) => sendCase.Descendants(ElsterNs + "ProduktVersion").First().Value;

        private static string GetProductName(XContainer sendCase) => sendCase.Descendants(ElsterNs + "ProduktName").First().Value;

        private static XContainer GetDataProviderTransferHeader(XContainer sendingData) => sendingData.Descendants("SendungsLieferant").Single();

        private static XContainer GetDataProviderTaxDataHeader(XContainer sendingData) => sendingData.Descendants("IF_Vars").Single();

        /// <summary>
        /// Each null element becomes an empty string, so every field of the result is non-null.
        /// </summary>
        private static IProviderInfo TransformToDataProvider(XElement name, XElement street, XElement zipCode, XElement city, XElement phoneNumber, XElement email) => new ProviderInfo
        {
            Name = name == null ? string.Empty : name.Value,
            Street = street == null ? string.Empty : street.Value,
            ZipCode = zipCode == null ? string.Empty : zipCode.Value,
            City = city == null ? string.Empty : city.Value,
            PhoneNumber = phoneNumber == null ? string.Empty : phoneNumber.Value,
            Email = email == null ? string.Empty : email.Value,
        };

        /// <summary>
        /// The repository's string must be a complete XML document; XDocument.Parse throws
        /// otherwise.
        /// </summary>
        private static XDocument GetTaxCaseData(ISendCaseRepository repository, Guid guid) => XDocument.Parse(repository.GetTaxCaseData(guid));

        /// <summary>
        /// Raw "Delayed" is also mapped to WaitingForProtocol, so it counts here as well.
        /// </summary>
        private static bool IsLstbProtocolSending(SendCaseState state) => state == SendCaseState.WaitingForProtocol;

        /// <summary>
        /// RealData must occur exactly once and have exactly one child element, which becomes the
        /// payload.
        /// </summary>
        private static XElement GetPayload(XContainer sendingData) => sendingData.Descendants("RealData").Elements().Single();

        private static string GetMaterialNumber(XContainer sendingData) => sendingData.Descendants("Konfiguration").Elements("Materialnummer").Single().Value;

        private static string GetCompanyGuid(XContainer sendingData) => sendingData.Descendants("FirmaGuid").Single().Value;

        private static string GetFederalStateId(XContainer sendingData)
        {
            var federalState = sendingData.Descendants("BundesLand").Single().Value;
            // An empty value becomes "-1" so that Enum.Parse in FederalState gets numeric text
            // instead of an empty string.
            return !string.IsNullOrEmpty(federalState) ? federalState : "-1";
        }

        private static bool TestmerkerIsNotDefined(string testmerker)
        {
            // Empty, "0" and "000000000" all count as not set; any other text marks the case as a
            // test.
            if (string.IsNullOrEmpty(testmerker))
            {
                return true;
            }
            if (testmerker == "0")
            {
                return true;
            }
            if (testmerker == "000000000")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A missing Testmerker gives null, which TestmerkerIsNotDefined treats as not set. Two or
        /// more make SingleOrDefault throw.
        /// </summary>
        private static string GetTestmerkerFromSendingData(XContainer sendingData) => sendingData.Descendants("Parameter").Descendants("Testmerker").SingleOrDefault()?.Value;

        /// <summary>
        /// True when no Anfrage element carries an anforderungsticket attribute. It is also true
        /// when there is no Anfrage at all, because All over an empty sequence is true.
        /// </summary>
        private static bool GetIsElstamMonthlyRetrieval(XContainer sendCase) => sendCase.Descendants(ElsterNs + "Anfrage").Attributes().All(a => a.Name != "anforderungsticket");
    }
}
