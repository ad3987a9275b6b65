#define CODE_ANALYSIS

using System;

using JetBrains.Annotations;

namespace Lannetra.Components.ElsterModuleWrapper
{
  /// <summary>
  /// A tax case retrieved from the database.
  /// </summary>
  [PublicAPI]

  public class DatabaseTaxCase
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DatabaseTaxCase"/> class.
    /// </summary>
    internal DatabaseTaxCase()
    {
    }

    /// <summary>
    /// Creates a new instance of the <see cref="DatabaseTaxCase"/> class.
    /// </summary>
    /// <param name="dataServer">The data server to be used.</param>
    /// <param name="guid">The GUID.</param>
    /// <param name="namespaceVersion">Namespace version of the tax case. Namespace version of database and data to-be-sent. Never "incompatible".</param>
    /// <returns>The created instance.</returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "guid")]
    [CanBeNull]
    public static DatabaseTaxCase Create([NotNull] Elster.DataServer.IDataServer dataServer, Guid guid, Elster.DbDeclarations.ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion)
    {
      // A missing tax case yields null rather than an empty instance, so callers must check the
      // result.
      if (!Elster.DataProvider.DataServerProvider.TaxCaseExists(dataServer, guid))
      {
        return null;
      }

      // The payload is read before the status check because a corrupted protocol makes the status
      // check write to the database.
      string data = Elster.DataProvider.DataServerProvider.GetPayload(dataServer, guid);
      string protocol = GetProtocol(dataServer, guid);
      // Status derivation may repair the stored status, so it runs before the other fields are
      // read.
      string taxStatus = GetTaxStatus(dataServer, guid, protocol);
      // While the status says the answer is still pending, any stored protocol is dropped so
      // callers never see a protocol without a final status.
      if (taxStatus == Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs.WaitingForProtocol.ToString())
      {
        protocol = string.Empty;
      }
      else
      {
        if (!string.IsNullOrEmpty(protocol) &&
          (namespaceVersion == Elster.DbDeclarations.ElsterDbDeclarations.ElsterNamespaceVersion.V0_1))
        {
          // Only stored protocols of namespace version V0_1 are reassembled; an empty protocol is
          // left as it is.
          protocol = ElsterInternals.SendingDataXmlOperations.AssembleV01LstbProtocol(protocol);
        }
      }

      // The namespace version picks how the payload is normalized: V0_1 uses the V01 variant,
      // every other version the V11 variant.
      return new DatabaseTaxCase
      {
        TaxCaseGuid = guid,
        TaxCaseData = namespaceVersion == Elster.DbDeclarations.ElsterDbDeclarations.ElsterNamespaceVersion.V0_1 ?
          ElsterInternals.SendingDataXmlOperations.AssureValidElsterNamespaceVersionV01(data) :
          ElsterInternals.SendingDataXmlOperations.AssureValidElsterNamespaceVersionV11(data),
        DataProvider = GetDataProvider(dataServer, guid),
        TaxStatusString = taxStatus,
        TaxTypeString = GetTaxTypeString(dataServer, guid),
        TaxNumber = Elster.DataProvider.DataServerProvider.GetTaxNumber(dataServer, guid),
        TaxIdentNumber = Elster.DataProvider.DataServerProvider.GetTaxIdentNumber(dataServer, guid),
        FederalStateId = Elster.DataProvider.DataServerProvider.GetFederalStateId(dataServer, guid),
        CompanyName = Elster.DataProvider.DataServerProvider.GetCompany(dataServer, guid),
        CompanyId = Elster.DataProvider.DataServerProvider.GetCompanyId(dataServer, guid),
        CompanyGuid = Elster.DataProvider.DataServerProvider.GetCompanyGuid(dataServer, guid),
        CalculationDate = Elster.DataProvider.DataServerProvider.GetCalculationDate(dataServer, guid),
        TransferTicket = Elster.DataProvider.DataServerProvider.GetTransferTicket(dataServer, guid),
        DeliveryDate = Elster.DataProvider.DataServerProvider.GetDateDelivered(dataServer, guid),
        Protocol = protocol,
      };
    }

    /// <summary>
    /// Tax case GUID.
    /// </summary>
    public Guid TaxCaseGuid { get; internal set; }

    /// <summary>
    /// Tax case data.
    /// </summary>
    public string TaxCaseData { get; internal set; }

    /// <summary>
    /// Data provider.
    /// </summary>
    public string DataProvider { get; internal set; }

    /// <summary>
    /// Tax status string.
    /// </summary>
    public string TaxStatusString { get; internal set; }

    /// <summary>
    /// Type of the tax (e.g. LstB).
    /// </summary>
    public string TaxTypeString { get; internal set; }

    /// <summary>
    /// Tax number on declaration.
    /// </summary>
    public string TaxNumber { get; internal set; }

    /// <summary>
    /// Tax-id on declaration.
    /// </summary>
    public string TaxIdentNumber { get; internal set; }

    /// <summary>
    /// Number of the federal state on the declaration.
    /// </summary>
    public long FederalStateId { get; internal set; }

    /// <summary>
    /// Name of the (master) company.
    /// </summary>
    public string CompanyName { get; internal set; }

    /// <summary>
    /// ID of the company in the database.
    /// </summary>
    public long CompanyId { get; internal set; }

    /// <summary>
    /// Company GUID.
    /// </summary>
    public Guid CompanyGuid { get; internal set; }

    /// <summary>
    /// Calculation date.
    /// </summary>
    [CanBeNull]
    public DateTime? CalculationDate { get; internal set; }

    /// <summary>
    /// Transfer ticket.
    /// </summary>
    public string TransferTicket { get; internal set; }

    /// <summary>
    /// Date and time of the delivery.
    /// </summary>
    [CanBeNull]
    public DateTime? DeliveryDate { get; internal set; }

    /// <summary>
    /// Protocol; never <see langword="null"/>; may be empty.
    /// </summary>
    public string Protocol { get; internal set; }

    /// <summary>
    /// Null from the database becomes an empty string, which the status logic below treats as "no
    /// protocol".
    /// </summary>
    [NotNull]
    private static string GetProtocol([NotNull] Lannetra.Components.Elster.DataServer.IDataServer dataServer, Guid guid)
    {
      return Lannetra.Components.Elster.DataProvider.DataServerProvider.GetProtocol(dataServer, guid) ?? string.Empty;
    }

    /// <summary>
    /// A missing provider becomes an empty string so DataProvider is never null.
    /// </summary>
    [NotNull]
    private static string GetDataProvider([NotNull] Lannetra.Components.Elster.DataServer.IDataServer dataServer, Guid guid)
    {
      Elster.TransmissionInterfaces.IProviderInfo providerInfo = Lannetra.Components.Elster.DataProvider.DataServerProvider.GetDataProvider(dataServer, guid);
      if (providerInfo != null)
      {
        return providerInfo.ToString();
      }
      else
      {
        return string.Empty;
      }
    }

    [NotNull]
    private static string GetTaxStatus([NotNull] Lannetra.Components.Elster.DataServer.IDataServer dataServer, Guid guid, [NotNull] string protocol)
    {
      string preliminaryTaxStatus;
      // Without a protocol, or for a case other than LStB, the stored database status is the only source.
      if (string.IsNullOrEmpty(protocol) || Elster.DataProvider.DataServerProvider.GetTaxType(dataServer, guid) != Elster.DbDeclarations.ElsterDbDeclarations.TaxType.Lstb)
      {
        preliminaryTaxStatus = GetTaxStatusString(dataServer, guid);
      }
      else
      {
        var checker = Elster.LstbStateChecker.LstbProtocolStateRepairer.Create(protocol);
        // A corrupted protocol counts as rejected, and the stored status is overwritten, so this
        // read has a side effect on the database. This branch matches the one in
        // DatabaseStatusInfoLstb; change both together so the two views report the same status.
        if (checker.ProtocolIsCorrupted)
        {
          preliminaryTaxStatus = Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs.Rejected.ToString();
          checker.RepairDatabaseState(dataServer, guid, Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs.Rejected);
        }
        else if (checker.ProtocolIsGivenAndValid)
        {
          // A valid protocol takes precedence over the stored status.
          preliminaryTaxStatus = checker.ProtocolState.ToString();
        }
        else
        {
          // A protocol that is present but neither corrupted nor valid falls back to the stored
          // status.
          preliminaryTaxStatus = GetTaxStatusString(dataServer, guid);
        }
      }

      // A partial acceptance is reported as a rejection; the comparison uses the enum name, so it
      // relies on the status strings being produced by the enum's ToString.
      if (preliminaryTaxStatus == nameof(Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs.PartiallyAccepted))
      {
        return nameof(Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs.Rejected);
      }

      return preliminaryTaxStatus;
    }

    [NotNull]
    private static string GetTaxStatusString([NotNull] Lannetra.Components.Elster.DataServer.IDataServer dataServer, Guid guid)
    {
      return Elster.DataProvider.DataServerProvider.GetStatus(dataServer, guid).ToString();
    }

    /// <summary>
    /// The stored tax type is turned into its display string through DataTools.
    /// </summary>
    [NotNull]
    private static string GetTaxTypeString([NotNull] Lannetra.Components.Elster.DataServer.IDataServer dataServer, Guid guid)
    {
      return Elster.DataServer.DataTools.GetTaxTypeAsString(Elster.DataProvider.DataServerProvider.GetTaxType(dataServer, guid));
    }
  }
}
