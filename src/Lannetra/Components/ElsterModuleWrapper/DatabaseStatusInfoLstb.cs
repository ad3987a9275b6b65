#define CODE_ANALYSIS

using System;

namespace Lannetra.Components.ElsterModuleWrapper
{
  using JetBrains.Annotations;

  /// <summary>
  /// Status information of the ELSTER declaration for LSt-B.
  /// </summary>
  [PublicAPI]
  public class DatabaseStatusInfoLstb
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DatabaseStatusInfoLstb"/> class.
    /// </summary>
    internal DatabaseStatusInfoLstb()
    {
    }

    /// <summary>
    /// Creates a new instance of the <see cref="DatabaseStatusInfoLstb"/> class.
    /// </summary>
    /// <param name="dataServer">Fully initialized data server for accessing.</param>
    /// <param name="guid">The GUID of the declaration.</param>
    /// <param name="namespaceVersion">Namespace version of the tax case. Namespace version of database and data to-be-sent. Never "incompatible".</param>
    /// <returns>
    /// The created instance.
    /// </returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "guid")]
    public static DatabaseStatusInfoLstb Create([NotNull] Lannetra.Components.Elster.DataServer.IDataServer dataServer, Guid guid, Elster.DbDeclarations.ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion)
    {
      // A missing tax case yields null rather than an empty instance, so callers must check the
      // result.
      if (!Elster.DataProvider.DataServerProvider.TaxCaseExists(dataServer, guid))
      {
        return null;
      }

      // The protocol is read before the status because the status is derived from it.
      string protocol = GetProtocol(dataServer, guid);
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

      return new DatabaseStatusInfoLstb
      {
        TaxCaseGuid = guid,
        TaxStatusString = taxStatus,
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
    /// Tax status as string.
    /// </summary>
    public string TaxStatusString { get; internal set; }

    /// <summary>
    /// Transfer ticket.
    /// </summary>
    public string TransferTicket { get; internal set; }

    /// <summary>
    /// Delivery date; or <see langword="null"/>.
    /// </summary>
    [CanBeNull]
    public DateTime? DeliveryDate { get; internal set; }

    /// <summary>
    /// Protocol; never null, but may be empty.
    /// </summary>
    public string Protocol { get; internal set; }

    /// <summary>
    /// Null from the database becomes an empty string, which the status logic below treats as "no
    /// protocol".
    /// </summary>
    [NotNull]
    private static string GetProtocol([NotNull] Lannetra.Components.Elster.DataServer.IDataServer dataServer, Guid guid)
    {
      return Elster.DataProvider.DataServerProvider.GetProtocol(dataServer, guid) ?? string.Empty;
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
        // read has a side effect on the database.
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

      // A partial acceptance is reported as a rejection.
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
  }
}
