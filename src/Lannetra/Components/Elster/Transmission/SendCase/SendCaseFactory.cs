/*
 * Turns a stored send case, identified by its Guid, into the matching typed send case object,
 * filled with the data read from the repository. CreateSendCase reads everything through one
 * SendCaseDataProvider and switches on its Type. Each branch sets the shared base properties and
 * builds a fresh transmission info and info id through the two helpers. The payroll and ELStAM
 * notification branches also parse the payload to count employees. The branches differ in a few
 * places: whether a period or taxonomy goes to the constructor, what becomes the payload, and
 * which extra product and provider fields are copied.
 */
using System;
using System.Linq;
using System.Globalization;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterDataServerUtilities;
using Lannetra.Components.ElsterInternals.TaxDataAccess;
using Lannetra.Components.ElsterInternals.TaxDataAccess.Elstam;
using Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.Elster.Transmission.Provider;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    /// <summary>
    /// Builds the typed send case for a stored filing, reading all of its data through a single
    /// SendCaseDataProvider.
    /// </summary>
    public static class SendCaseFactory
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a stored type that has no case here.
        /// </summary>
        public static ISendCase CreateSendCase(Guid sendCaseGuid, ISendCaseRepository repository, string dataPath)
        {
            // Every read below, for every branch, goes through this one provider for the given
            // Guid. The transmitter is the exception: it comes from
            // repository.DataTransmitterFromConfig, the repository's configuration, not from the
            // stored case data.
            var dataProvider = new SendCaseDataProvider(repository, sendCaseGuid);
            // Enum.GetName returns null for a value that is not a defined member, so an unknown
            // stored type logs an empty name here before the switch rejects it.
            Log.Debug(CultureInfo.InvariantCulture, "Create send case {0} for id {1}", Enum.GetName(typeof (SendCaseType), dataProvider.Type), sendCaseGuid);

            // Every handled branch returns, so control only reaches the final throw when the
            // stored type has no branch. EricReturnCode is never set here and stays at the base
            // default of -1.
            switch (dataProvider.Type)
            {
                case SendCaseType.Ustva:
                    // The VAT advance return takes the taxable period in its constructor. Its info
                    // id keeps the period text built by CreateInfoId.
                    return new SendCaseUstva(dataProvider.TaxablePeriod, dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Payload,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = CreateInfoId(dataProvider),
                            MaterialNumber = dataProvider.MaterialNumber
                        };
                case SendCaseType.Lsta:
                    // The employee count is taken from the payload, so parsing it here can fail
                    // before the case object exists.
                    var lstaInfoId = CreateInfoId(dataProvider);
                    // NumberOfEmployees is nullable, so a count the parser cannot supply is stored
                    // as null rather than zero.
                    lstaInfoId.NumberOfEmployees = GetNumberOfEmployees(dataProvider);
                    return new SendCaseLsta(dataProvider.TaxablePeriod, dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Payload,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = lstaInfoId,
                            MaterialNumber = dataProvider.MaterialNumber
                        };
                case SendCaseType.Lstb:
                    // Like Lsta, this branch counts employees from the payload. The Lstb helper
                    // also needs the taxable period and returns null when the period is not
                    // positive.
                    var lstbInfoId = CreateInfoId(dataProvider);
                    lstbInfoId.NumberOfEmployees = GetNumberOfEmployees(dataProvider);
                    // The info id first gets the period details from CreateInfoId; this overwrites
                    // them with the plain period number.
                    lstbInfoId.TaxablePeriodInfo = Convert.ToString(dataProvider.TaxablePeriod, CultureInfo.InvariantCulture);
                    // The constructor takes no period, so the period reaches this case only
                    // through the info id text.
                    return new SendCaseLstb(dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Payload,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = lstbInfoId,
                            MaterialNumber = dataProvider.MaterialNumber
                        };
                case SendCaseType.LstBProtocol:
                    // This branch gets no employee count. The payload is not parsed for this type.
                    var lstbProtocolInfoId = CreateInfoId(dataProvider);
                    // Like Lstb, the info id carries the plain period number rather than the
                    // period details.
                    lstbProtocolInfoId.TaxablePeriodInfo = Convert.ToString(dataProvider.TaxablePeriod, CultureInfo.InvariantCulture);
                    // The certificate case sends no payload; it relies on the existing transfer
                    // ticket and certificate properties from the stored data.
                    return new SendCaseLstbProtocol(dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = null,
                            TaxablePeriod = dataProvider.TaxablePeriod,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            DataProvider = dataProvider.DataProvider,
                            ProductName = dataProvider.ProductName,
                            ProductVersion = dataProvider.ProductVersion,
                            TransferTicket = dataProvider.TransferTicket,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = lstbProtocolInfoId,
                            MaterialNumber = dataProvider.MaterialNumber,
                            CertificateProperties = dataProvider.CertificateProperties
                        };
                // Same shape as the Ustva branch: period in the constructor, default info id, no
                // employee count.
                case SendCaseType.Ustdv:
                    return new SendCaseUstdv(dataProvider.TaxablePeriod, dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Payload,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = CreateInfoId(dataProvider),
                            MaterialNumber = dataProvider.MaterialNumber
                        };
                // Same shape as the Ustva branch, with the annual VAT case type.
                case SendCaseType.UstE:
                    return new SendCaseUste(dataProvider.TaxablePeriod, dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Payload,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = CreateInfoId(dataProvider),
                            MaterialNumber = dataProvider.MaterialNumber
                        };
                case SendCaseType.Zm:
                    // The ZM case takes no period in its constructor. Its period reaches it only
                    // through the info id's period details.
                    return new SendCaseZm(dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Payload,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = CreateInfoId(dataProvider),
                            MaterialNumber = dataProvider.MaterialNumber
                        };
                case SendCaseType.Ebalance:
                    // Kept in a variable because the taxonomy can only be set on the info id after
                    // the initializer has run. ebalance.InfoId is the fresh object from
                    // CreateInfoId, so no other case shares the change.
                    var ebalance = new SendCaseEbalance(dataProvider.Taxonomy, dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Payload,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = CreateInfoId(dataProvider),
                            MaterialNumber = dataProvider.MaterialNumber
                        };
                    // The taxonomy goes to the info id as well as to the case constructor.
                    ebalance.InfoId.Taxonomy = dataProvider.Taxonomy;
                    // Returned only after the info id carries the taxonomy.
                    return ebalance;
                case SendCaseType.Euer:
                    // Same shape as the Ustva branch: period in the constructor and a default info
                    // id.
                    return new SendCaseEuer(dataProvider.TaxablePeriod, dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Payload,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = CreateInfoId(dataProvider),
                            MaterialNumber = dataProvider.MaterialNumber
                        };
                case SendCaseType.ElstamAn:
                    // The three ELStAM notification branches each count employees by parsing the
                    // payload through GetNumberOfEmployees. A payload that fails to parse stops
                    // case creation.
                    var anInfoId = CreateInfoId(dataProvider);
                    anInfoId.NumberOfEmployees = GetNumberOfEmployees(dataProvider);
                    return new SendCaseElstamAn(dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Payload,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = anInfoId,
                            MaterialNumber = dataProvider.MaterialNumber
                        };
                case SendCaseType.ElstamAb:
                    // Same steps as the ElstamAn branch, ending in the deregistration case class.
                    var abInfoId = CreateInfoId(dataProvider);
                    abInfoId.NumberOfEmployees = GetNumberOfEmployees(dataProvider);
                    return new SendCaseElstamAb(dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Payload,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = abInfoId,
                            MaterialNumber = dataProvider.MaterialNumber
                        };
                case SendCaseType.ElstamUm:
                    // Same steps as the ElstamAn branch, ending in the change-notification case
                    // class.
                    var umInfoId = CreateInfoId(dataProvider);
                    umInfoId.NumberOfEmployees = GetNumberOfEmployees(dataProvider);
                    return new SendCaseElstamUm(dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Payload,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = umInfoId,
                            MaterialNumber = dataProvider.MaterialNumber
                        };
                case SendCaseType.ElStAMAntragsliste:
                    // Unlike the notifications, the change-list cases get no employee count.
                    var alInfoId = CreateInfoId(dataProvider);
                    // Besides the shared fields, this branch copies the provider, product name and
                    // product version that the change-list case exposes. Confirmation is left
                    // unset by the factory.
                    return new SendCaseElstamAendListAbh(dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Payload,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            DataProvider = dataProvider.DataProvider,
                            ProductName = dataProvider.ProductName,
                            ProductVersion = dataProvider.ProductVersion,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = alInfoId,
                            MaterialNumber = dataProvider.MaterialNumber
                        };
                case SendCaseType.ElStAMAntragslisteBestaetigung:
                    var alConfirmationInfoId = CreateInfoId(dataProvider);
                    // The payload for the confirmation case is the stored Confirmation rather than
                    // the stored Payload. No provider or product fields are copied.
                    return new SendCaseElstamAendListAbhConfirmation(dataProvider.IsTestCase, dataPath)
                        {
                            Guid = dataProvider.Guid,
                            Payload = dataProvider.Confirmation,
                            State = dataProvider.State,
                            ApplicationId = dataProvider.ApplicationId,
                            DataTransmitter = repository.DataTransmitterFromConfig,
                            TransmissionInfo = CreateTransmissionInfo(dataProvider, dataPath),
                            InfoId = alConfirmationInfoId,
                            MaterialNumber = dataProvider.MaterialNumber
                        };
            }
            // Reached only when the stored type has no branch above.
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// A new TransmissionInfo is built for each case. All fields but one are copied from the
        /// provider; DateSupplied needs a separate database lookup.
        /// </summary>
        private static ITransmissionInfo CreateTransmissionInfo(ISendCaseDataProvider dataProvider, string dataPath)
        {
            // DateSupplied is read as a single field from the Elster database by Guid, data path
            // and application id text. It must be exactly 14 digits: four for the year, then two
            // each for month, day, hour, minute and second. Any other text makes ParseExact throw
            // a FormatException, so no case is created.
            return new TransmissionInfo
                {
                    Guid = dataProvider.Guid,
                    AppId = dataProvider.ApplicationId,
                    Type = dataProvider.Type,
                    TaxId = dataProvider.TaxId,
                    Company = dataProvider.Company,
                    TaxablePeriodDetails = dataProvider.TaxablePeriodDetails,
                    IsTestTransmission = dataProvider.IsTestCase,
                    IsOnlyValidationNoTransmission = dataProvider.IsOnlyValidationNoTransmission,
                    IsElstamMonthlyRetrieval = dataProvider.IsElstamMonthlyRetrieval,
                    TransferTicket = dataProvider.TransferTicket,
                    DateSupplied = DateTime.ParseExact(DataServerTools.GetSingleFieldFromElsterDatabase(dataProvider.Guid, "DateSupplied", dataPath, dataProvider.ApplicationId.ToString()), "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                };
        }

        /// <summary>
        /// Every case gets its own new info id built from the provider data, so the case types
        /// above can change theirs independently.
        /// </summary>
        private static IInfoId CreateInfoId(ISendCaseDataProvider dataProvider)
        {
            // The test flag goes to the constructor, and the rest is copied field by field.
            // Enum.GetName gives null for a federal state value outside the enum. The Lstb and
            // protocol branches later replace TaxablePeriodInfo with the plain period number.
            return new InfoId(dataProvider.IsTestCase)
            {
                ProgramId = dataProvider.ProgramIdForLexStat,
                ProgramVersion = dataProvider.ProgramVersion,
                CompanyId = dataProvider.CompanyGuid,
                MaterialNumber = dataProvider.MaterialNumber,
                SendingGuid = dataProvider.Guid,
                SendCaseType = dataProvider.Type,
                TaxablePeriodInfo = dataProvider.TaxablePeriodDetails.ToString(),
                FederalState = Enum.GetName(typeof(FederalState), dataProvider.FederalState),
                SelectedDataProvider = dataProvider.ProviderIsCompany ? DataProviderType.Company : DataProviderType.Mandant
            };
        }
        
        /// <summary>
        /// The count is chosen by TaxType, a field separate from the Type the factory switches on.
        /// The stored tax type must match one of the cases below, or creation throws.
        /// </summary>
        private static int? GetNumberOfEmployees(SendCaseDataProvider dataProvider)
        {
            // Selects the employee count by tax type; types other than the five below throw, so
            // only call it for payroll and ELStAM cases.
            switch (dataProvider.TaxType)
            {
                // The LSTA payload is parsed as one sending that reports its own count.
                case ElsterDbDeclarations.TaxType.LSTA:
                    return GetNumberOfEmployeesForLsta(dataProvider);
                // The LSTB count depends on the taxable period and is produced by a factory rather
                // than read directly.
                case ElsterDbDeclarations.TaxType.LSTB:
                    return GetNumberOfEmployeesForLstb(dataProvider);
                // All three ELStAM notification tax types share one parser. The send case type
                // passed along tells it which kind of sending the payload holds.
                case ElsterDbDeclarations.TaxType.ElStAM_An:
                case ElsterDbDeclarations.TaxType.ElStAM_Ab:
                case ElsterDbDeclarations.TaxType.ElStAM_Um:
                    return GetNumberOfEmployeesForElstam(dataProvider);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Takes the concrete provider type and reads only its Payload and Type. A null from the
        /// generated sending is passed through unchanged.
        /// </summary>
        private static int? GetNumberOfEmployeesForElstam(SendCaseDataProvider dataProvider)
        {
            // The generated sending is used only for its NumberOfEmployees. It is built again for
            // every case creation.
            var sending = ElstamSendingFactory.Generate(dataProvider.Payload, dataProvider.Type);
            return sending.NumberOfEmployees;
        }

        /// <summary>
        /// Builds an LstaSending from the raw payload and returns the count it reports, including
        /// null.
        /// </summary>
        private static int? GetNumberOfEmployeesForLsta(ISendCaseDataProvider dataProvider)
        {
            // Any parsing failure in the LstaSending constructor propagates out of CreateSendCase.
            var sending = new LstaSending(dataProvider.Payload);
            return sending.NumberOfEmployees;
        }

        /// <summary>
        /// Unlike the other two helpers, this one counts the employees itself rather than reading a
        /// stored number.
        /// </summary>
        private static int? GetNumberOfEmployeesForLstb(ISendCaseDataProvider dataProvider)
        {
            // A period of zero or below gives no count instead of parsing the payload.
            if (dataProvider.TaxablePeriod <= 0)
                return null;

            // The period is passed with the payload so the factory can build the sending for that
            // period. It is only reached with a period of at least 1.
            var sending = LstbSendingFactory.Generate(dataProvider.Payload, dataProvider.TaxablePeriod);
            // Counts every employee in the generated sending; with 3 employees, 3 is returned.
            return sending.Employees.Count();
        }
    }
}
