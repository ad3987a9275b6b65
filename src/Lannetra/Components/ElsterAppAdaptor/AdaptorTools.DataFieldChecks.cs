/*
 * Normalizes Elster sending-data XML in place: each private method receives a sending-data node,
 * finds the Elster, TransferHeader, Nutzdatenblock or Anmeldungssteuern elements and rewrites
 * text, attributes or children directly in the DOM. Each lookup first tries the unprefixed element
 * name and then falls back to the ElsterSchemeNameV11 prefix. Year-specific schemes are found by
 * walking years downward from next year and registering every probed prefix in the shared _nsmgr,
 * so these calls leave extra mappings behind as a side effect. Values kept outside the Elster
 * tree, such as DateSupplied, BundesLand, SteuerNr and Correction, are read with document-wide
 * XPath and used to fill the ticket, tax number and recipient, or are updated from form fields.
 * GetArbeitgeberLstbNode serves AssureEricValidMandantNameAdress, and MakeInnerTextEricValid
 * serves the income tax method as a node handler.
 */
using System;
using System.Diagnostics;
using System.Xml;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbUtilities;
using Lannetra.Components.ElsterInternals;
using Valvavel.Components.ElsterControl20;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterAppAdaptor
{
  public partial class AdaptorTools
    : IElsterContext
  {
    #region version information in header tag

    /// <summary>
    /// Assures version information in header tag.
    /// </summary>
    /// <param name="realData">datadom element node</param>
    private void AssureAppropriateVersionInformationInHeaderTags(XmlNode realData)
    {
      // A null node and a missing element at any level are skipped silently, so this method only
      // ever adds attributes and never removes or changes existing ones.
      if (null == realData)
      {
        return;
      }

      string prefix = "";

      // Elster is first looked up without a namespace; only if that fails is the
      // ElsterSchemeNameV11 prefix tried. Whichever form matched is reused as prefix for every
      // descendant lookup below, so the whole tree is assumed to use a single namespace.
      XmlNode realElster = realData.SelectSingleNode(ElsdatElster);
      if (realElster == null)
      {
        prefix = ElsterSchemeNameV11 + ":";
        realElster = realData.SelectSingleNode(prefix + ElsdatElster, _nsmgr);
      }

      if (null == realElster)
      {
        return;
      }

      XmlNode transferHeader = realElster.SelectSingleNode(prefix + ElsdatTransferHeader, _nsmgr);
      if (null != transferHeader)
      {
        // The attribute is added only when the header has no attribute named exactly "version"; an
        // existing value is left unchanged, and TransferHeaderVersion is used only for headers
        // that had none.
        XmlAttribute transferHeaderVersion = new XmlDocument().CreateAttribute("", "version", null);
        transferHeaderVersion.InnerText = TransferHeaderVersion;

        if (null != transferHeader.Attributes)
        {
          bool alreadyExists = false;

          XmlAttributeCollection transferHeaderAttributes = transferHeader.Attributes;
          for (int i = 0; i < transferHeaderAttributes.Count; i++)
          {
            if (transferHeaderAttributes.Item(i).Name == "version")
            {
              alreadyExists = true;
              break;
            }
          }
          if (!alreadyExists)
          {
            transferHeader.Attributes.SetNamedItem(transferHeaderVersion);
          }
        }
      }

      // The Nutzdaten header is handled independently of the TransferHeader, so a missing
      // TransferHeader does not stop it; it is reached through Datenteil and Nutzdatenblock and
      // gets NutzdatenHeaderVersion under the same add-only-if-absent rule.
      XmlNode elstDatenteil = realElster.SelectSingleNode(prefix + ElsdatElstDatenteil, _nsmgr);
      if (null != elstDatenteil)
      {
        XmlNode nutzdatenblock = elstDatenteil.SelectSingleNode(prefix + ElsdatNutzdatenblock, _nsmgr);
        if (null != nutzdatenblock)
        {
          XmlNode ndhHeader = nutzdatenblock.SelectSingleNode(prefix + ElsdatNdblckNdhHeader, _nsmgr);
          if (null != ndhHeader)
          {
            XmlAttribute ndhVersion = new XmlDocument().CreateAttribute("", "version", null);
            ndhVersion.InnerText = NutzdatenHeaderVersion;

            if (null != ndhHeader.Attributes)
            {
              bool alreadyExists = false;

              XmlAttributeCollection ndhAttributes = ndhHeader.Attributes;
              for (int i = 0; i < ndhAttributes.Count; i++)
              {
                if (ndhAttributes.Item(i).Name == "version")
                {
                  alreadyExists = true;
                  break;
                }
              }
              if (!alreadyExists)
              {
                ndhHeader.Attributes.SetNamedItem(ndhVersion);
              }
            }
          }
        }
      }
    }

    #endregion

    #region Ericvalid and valid data fields

    /// <summary>
    /// Assures ericvaliditiy of mandant/unternehmer name and adress
    /// </summary>
    /// <param name="realData">datadom element node</param>
    private void AssureEricValidMandantNameAdress(XmlNode realData)
    {
      if (null == realData)
      {
        return;
      }

      string prefix = string.Empty;

      XmlNode realElster = realData.SelectSingleNode(ElsdatElster);
      if (realElster == null)
      {
        prefix = ElsterSchemeNameV11 + ":";
        realElster = realData.SelectSingleNode(prefix + ElsdatElster, _nsmgr);
      }

      if (null == realElster)
      {
        return;
      }

      XmlNode realElstDatenteil = realElster.SelectSingleNode(prefix + ElsdatElstDatenteil, _nsmgr);
      if (null == realElstDatenteil)
      {
        return;
      }

      XmlNode realNutzdatenBlock = realElstDatenteil.SelectSingleNode(prefix + ElsdatNutzdatenblock, _nsmgr);
      if (null == realNutzdatenBlock)
      {
        return;
      }

      // Up to four layouts are tried in turn for the node whose children get cleaned: the
      // ElsdatNdblckNdhDaLi node under Anmeldungssteuern in the unprefixed or V11 form, then the
      // same path in a year-specific UStVA namespace, then in a year-specific LStA namespace, and
      // finally the LStB Arbeitgeber node.
      XmlNode mandantUnternehmer = realNutzdatenBlock.SelectSingleNode(prefix + ElsdatNdblckNutzdaten + "/" + prefix + ElsdatAnmeldungsSteuern + "/" + prefix + ElsdatNdblckNdhDaLi, _nsmgr);
      string ustvaPrefix = string.Empty;
      if (null == mandantUnternehmer)
      {
        // Years run from next year down to 2021, so the newest matching scheme wins; in 2024, for
        // example, the loop probes 2025, 2024, 2023, 2022 and 2021, each formatted as four digits.
        // Each prefix is registered in _nsmgr before the XPath runs, because SelectSingleNode
        // throws an XPathException for an undefined prefix.
        for (int j = DateTime.Now.Year + 1; j >= 2021; j--)
        {
          string schemeContentUstva = string.Format(ElsterSchemeContentUstvaTemplate, j.ToString("d4"));
          string schemeNameUstva = string.Format(ElsterSchemeNameUstvaTemplate, j.ToString("d4"));
          ustvaPrefix = schemeNameUstva + ":";
          _nsmgr.AddNamespace(schemeNameUstva, schemeContentUstva);
          mandantUnternehmer = realNutzdatenBlock.SelectSingleNode(prefix + ElsdatNdblckNutzdaten + "/" + ustvaPrefix + ElsdatAnmeldungsSteuern + "/" + ustvaPrefix + ElsdatNdblckNdhDaLi, _nsmgr);
          if (null != mandantUnternehmer)
          {
            break;
          }
        }
      }

      string lstaPrefix = string.Empty;
      if (null == mandantUnternehmer)
      {
        // The LStA search mirrors the UStVA one and runs only when that search found nothing; the
        // prefixes registered by the unsuccessful loop stay in _nsmgr.
        for (int i = DateTime.Now.Year + 1; i >= 2021; i--)
        {
          string schemeContentLsta = string.Format(ElsterSchemeContentLstaTemplate, i.ToString("d4"));
          string schemeNameLsta = string.Format(ElsterSchemeNameLstaTemplate, i.ToString("d4"));
          lstaPrefix = schemeNameLsta + ":";

          _nsmgr.AddNamespace(schemeNameLsta, schemeContentLsta);
          mandantUnternehmer = realNutzdatenBlock.SelectSingleNode(prefix + ElsdatNdblckNutzdaten + "/" + lstaPrefix + ElsdatAnmeldungsSteuern + "/" + lstaPrefix + ElsdatNdblckNdhDaLi, _nsmgr);

          if (null != mandantUnternehmer)
          {
            break;
          }
        }
      }

      string arbeitgeberAdressenNodesPrefix = "";
      if (null == mandantUnternehmer)
      {
        // For an LStB the Arbeitgeber node comes back together with the prefix it was found under.
        // That prefix is needed below to reach its Adresse child.
        Tuple<XmlNode, string> tupleWithRes = GetArbeitgeberLstbNode(realNutzdatenBlock);
        mandantUnternehmer = tupleWithRes.Item1;
        arbeitgeberAdressenNodesPrefix = tupleWithRes.Item2;
      }

      if (null == mandantUnternehmer)
      {
        return;
      }

      // Each direct child is passed through StringUtil.GetValidEricString except the Adresse child
      // of an Arbeitgeber node, whose own children are cleaned instead. Descending into Adresse
      // keeps its child elements, because assigning InnerText to an element replaces all of its
      // children with a single text node.
      foreach (XmlNode node in mandantUnternehmer.ChildNodes)
      {
        // Adresse
        if (((mandantUnternehmer.Name != "Arbeitgeber") || (node.Name != "Adresse")))
        {
          node.InnerText = StringUtil.GetValidEricString(node.InnerText);
        }
        else
        {
          // Adresse is selected again using the LStB prefix rather than using node itself, because
          // only the prefixed path is known to match the Arbeitgeber schema.
          XmlNode adresse = mandantUnternehmer.SelectSingleNode(arbeitgeberAdressenNodesPrefix + "Adresse", _nsmgr);
          if (null != adresse)
          {
            foreach (XmlNode adRealNode in adresse)
            {
              adRealNode.InnerText = StringUtil.GetValidEricString(adRealNode.InnerText);
            }
          }
        }
      }
    }

    /// <summary>
    /// Searches the V11 Nutzdaten, and only the V11 form, for
    /// TaxtextLstB/Besteuerungsgrundlagen/Arbeitgeber. It returns the match together with the
    /// prefix, including its trailing colon, that it was found under. When nothing matches, Item1
    /// is null and Item2 holds whatever the last attempt set, so callers must check Item1 before
    /// using Item2.
    /// </summary>
    Tuple<XmlNode, string> GetArbeitgeberLstbNode(XmlNode nutzdatenblock)
    {
      XmlNode mandantUnternehmer = null;
      string arbeitgeberAdressenNodesPrefix = "";

      if (null != nutzdatenblock)
      {
        XmlNode nutzdaten = nutzdatenblock.SelectSingleNode(ElsterSchemeNameV11 + ":" + ElsdatNdblckNutzdaten, _nsmgr);
        if (null != nutzdaten)
        {
          // search in all known namespaces
          int currentYear = DateTime.Now.Year + 1;
          // Current schemes are probed from next year down to 2022 with months 1 and 2 for each
          // year; in 2024 the order is 2025/01, 2025/02, 2024/01 and so on down to 2022/02. The
          // inner break only leaves the month loop, so the check after it is needed to stop the
          // year loop as well.
          for (int year = currentYear; year >= 2022; year--)
          {
            for (int month = 1; month <= 2; month++)
            {
              string schemeContentLstb = string.Format(ElsterSchemeContentLstbTemplate, year.ToString("d4"), month.ToString("d2"));
              string schemeNameLstb = string.Format(ElsterSchemeNameLstbTemplate, year.ToString("d4"), month.ToString("d2"));
              arbeitgeberAdressenNodesPrefix = schemeNameLstb + ":";

              _nsmgr.AddNamespace(schemeNameLstb, schemeContentLstb);
              mandantUnternehmer = nutzdaten.SelectSingleNode(arbeitgeberAdressenNodesPrefix + TaxtextLstB + "/" + arbeitgeberAdressenNodesPrefix + "Besteuerungsgrundlagen" + "/" + arbeitgeberAdressenNodesPrefix + "Arbeitgeber", _nsmgr);
              if (null != mandantUnternehmer)
              {
                break;
              }
            }
            if (null != mandantUnternehmer)
            {
              break;
            }
          }

          // use defaults only as fallback
          {
            if (null == mandantUnternehmer)
            {
              // The upper bound of the fallback search is derived from
              // _showAcceptedInHistoryBeforeTime and clamped to 10..50. A year of 2024 gives 2024
              // - 1999 = 25, so tails 10 to 25 are tried; 2005 gives 6, which is raised to 10;
              // 2100 gives 101, which is capped at 50.
              currentYear = Math.Max(10, Math.Min(_showAcceptedInHistoryBeforeTime.Year - 1999, 50));
              // Unlike the loops above, this one runs upward from the oldest tail, so the earliest
              // matching scheme wins.
              for (int yearTail = 10; yearTail <= currentYear; yearTail++)
              {
                for (Int32 month = 1; month <= 2; month++)
                {
                  // The tail and the month are combined into a four-digit id: tail 15 and month 2
                  // give 1502, the prefix "scheme1502" and the deprecated LStB namespace formatted
                  // with "2015" and "02".
                  Int32 uveid = yearTail * 100 + month;
                  arbeitgeberAdressenNodesPrefix = "scheme" + uveid.ToString("d4", System.Globalization.CultureInfo.CurrentCulture);
                  string validLstbNamespace = string.Format(System.Globalization.CultureInfo.CurrentCulture, ElsterSchemeContentLstbTemplateDeprecated, (2000 + yearTail).ToString("d4", System.Globalization.CultureInfo.CurrentCulture), month.ToString("d2", System.Globalization.CultureInfo.CurrentCulture));
                  // The unsuffixed prefix is registered only when _nsmgr has no namespace for it
                  // yet, so an earlier mapping for the same prefix is kept.
                  if (string.IsNullOrEmpty(_nsmgr.LookupNamespace(arbeitgeberAdressenNodesPrefix)))
                  {
                    _nsmgr.AddNamespace(arbeitgeberAdressenNodesPrefix, validLstbNamespace);
                  }

                  arbeitgeberAdressenNodesPrefix = arbeitgeberAdressenNodesPrefix + ":";
                  _nsmgr.AddNamespace(arbeitgeberAdressenNodesPrefix, validLstbNamespace);

                  mandantUnternehmer = nutzdaten.SelectSingleNode(arbeitgeberAdressenNodesPrefix + TaxtextLstB +
                                                                  "/" +
                                                                  arbeitgeberAdressenNodesPrefix + "Besteuerungsgrundlagen" +
                                                                  "/" +
                                                                  arbeitgeberAdressenNodesPrefix + "Arbeitgeber",
                                                                  _nsmgr);
                  if (null != mandantUnternehmer)
                  {
                    break;
                  }
                }
                if (null != mandantUnternehmer)
                {
                  break;
                }
              }
            }
          }
        }
      }

      // The tuple is created even when no node was found, so callers always get a non-null tuple.
      return Tuple.Create(mandantUnternehmer, arbeitgeberAdressenNodesPrefix);
    }

    /// <summary>
    /// Assures valid data fields
    /// </summary>
    /// <param name="steuerdaten">datadom element of sendingdata node</param>
    private void AssureValidDataFieldsForAst(XmlNode steuerdaten)
    {
      // A null node leaves the document unchanged; so does sending data that has no
      // Anmeldungssteuern in any of the probed namespaces.
      if (null == steuerdaten)
      {
        return;
      }

      string prefix = string.Empty;
      string schemaPrefix = string.Empty;

      // A leading // makes XPath search the whole owning document from its root, not only below
      // steuerdaten, so the first Anmeldungssteuern anywhere is used. The same applies to every //
      // lookup in this method.
      XmlNode anmSteuern = steuerdaten.SelectSingleNode("//" + ElsdatAnmeldungsSteuern);
      if (null == anmSteuern)
      {
        // prefix stays the V11 prefix for header-level elements such as the ticket, the
        // NutzdatenHeader and Empfaenger. schemaPrefix follows the namespace in which
        // Anmeldungssteuern was found and is used for its content.
        prefix = ElsterSchemeNameV11 + ":";
        schemaPrefix = prefix;
        anmSteuern = steuerdaten.SelectSingleNode("//" + prefix + ElsdatAnmeldungsSteuern, _nsmgr);
      }

      if (null == anmSteuern)
      {
        // When neither form matches, UStVA and then LStA namespaces are probed from next year down
        // to 2021. Only schemaPrefix changes in these loops, so prefix remains the V11 prefix.
        for (int ustvaYear = DateTime.Now.Year + 1; ustvaYear >= 2021; ustvaYear--)
        {
          string schemeContentUstva = string.Format(ElsterSchemeContentUstvaTemplate, ustvaYear.ToString("d4"));
          string schemeNameUstva = string.Format(ElsterSchemeNameUstvaTemplate, ustvaYear.ToString("d4"));
          schemaPrefix = schemeNameUstva + ":";

          _nsmgr.AddNamespace(schemeNameUstva, schemeContentUstva);
          anmSteuern = steuerdaten.SelectSingleNode("//" + schemaPrefix + ElsdatAnmeldungsSteuern, _nsmgr);
          if (null != anmSteuern)
          {
            break;
          }
        }
      }

      if (null == anmSteuern)
      {
        for (int annpvYear = DateTime.Now.Year + 1; annpvYear >= 2021; annpvYear--)
        {
          string schemeContentLsta = string.Format(ElsterSchemeContentLstaTemplate, annpvYear.ToString("d4"));
          string schemeNameLsta = string.Format(ElsterSchemeNameLstaTemplate, annpvYear.ToString("d4"));
          schemaPrefix = schemeNameLsta + ":";

          _nsmgr.AddNamespace(schemeNameLsta, schemeContentLsta);
          anmSteuern = steuerdaten.SelectSingleNode("//" + schemaPrefix + ElsdatAnmeldungsSteuern, _nsmgr);
          if (null != anmSteuern)
          {
            break;
          }
        }
      }

      if (null == anmSteuern)
      {
        // no Anmeldungssteuern in sendingdata ... nothing to be done here  
        return;
      }

      // When DateSupplied exists, it overwrites the NutzdatenTicket and supplies Erstellungsdatum.
      // Without it, both keep their current values.
      XmlNode ticketDateTime = steuerdaten.SelectSingleNode("//DateSupplied");
      if (ticketDateTime != null)
      {
        // ticket
        XmlNode ticket = anmSteuern.SelectSingleNode("//" + prefix + ElsdatNutzdatenTicket, _nsmgr);
        if (null != ticket)
        {
          ticket.InnerText = ticketDateTime.InnerText;
        }
        // erstellungsdatum
        XmlNode createTime = anmSteuern.SelectSingleNode(schemaPrefix + ElsdatErstellungsdatum, _nsmgr);
        if (null != createTime)
        {
          // Erstellungsdatum takes the first eight characters of DateSupplied, so that value must
          // start with the date part. A text shorter than eight characters makes Substring throw
          // an ArgumentOutOfRangeException.
          createTime.InnerText = ticketDateTime.InnerText.Substring(0, 8);
        }
      }

      // steuernummer
      string fullSteuernummer = "";
      XmlNode steuernummerNode = anmSteuern.SelectSingleNode("//" + schemaPrefix + ElsdatNdblckNdSteuernummer, _nsmgr);
      if (null != steuernummerNode)
      {
        string steuernummer = steuernummerNode.InnerText;
        // Spaces are removed before the length check, so a number written as "2893 0815 08152"
        // counts as 13 characters and is kept without conversion.
        steuernummer = steuernummer.Replace(" ", "");
        if (13 == steuernummer.Length)
        {
          fullSteuernummer = steuernummer;
        }
        else // most probably 10-digit localtaxnr + federalstate
        {
          // get federalstate index number
          XmlNode bundesLand = steuerdaten.SelectSingleNode("//BundesLand");
          if (null != bundesLand)
          {
            if (steuernummer == string.Empty)
            {
              // An empty tax number in the Anmeldung is filled from the separately stored SteuerNr
              // before conversion.
              XmlNode localTaxNr = steuerdaten.SelectSingleNode("//SteuerNr");
              if (null != localTaxNr)
              {
                steuernummer = localTaxNr.InnerText;
              }
            }

            long index;
            // The result of TryParse is ignored, so a non-numeric BundesLand passes index 0 to
            // GetFederalTaxNr.
            long.TryParse(bundesLand.InnerText, out index);

            // GetFederalTaxNr fills fullSteuernummer by ref from the local number and the state
            // index. Its result is written back to the node below.
            ElsterDataServer.GetFederalTaxNr(steuernummer, index, ref fullSteuernummer);
          }
        }
        steuernummerNode.InnerText = fullSteuernummer;
      }

      // Empfaenger == FinanzamtNr
      XmlNode nutzdatenHeader = steuerdaten.SelectSingleNode("//" + prefix + ElsdatNdblckNdhHeader, _nsmgr);
      if (null != nutzdatenHeader)
      {
        XmlNode empfaenger = nutzdatenHeader.SelectSingleNode(prefix + ElsdatEmpfaenger, _nsmgr);
        if (null != empfaenger)
        {
          // Empfaenger is replaced only when it is not already four characters long and a
          // 13-character tax number is available; it then takes the first four digits, so
          // "2893081508152" gives "2893".
          if (empfaenger.InnerText.Length != 4)
          {
            if (fullSteuernummer.Length == 13)
            {
              empfaenger.InnerText = fullSteuernummer.Substring(0, 4);
            }
          }
        }
      }

      // Steuerfall Knz10 --> Datenteil.Correction
      XmlNode dataCorrection = steuerdaten.SelectSingleNode("//Correction");
      // Correction is overwritten from the Kz10 form field unless it is already "1", so a
      // correction flag set earlier is never cleared here.
      if (null != dataCorrection && dataCorrection.InnerText != "1")
      {
        XmlNode sfKnz10 = anmSteuern.SelectSingleNode("//" + schemaPrefix + "Kz10", _nsmgr);
        if (null != sfKnz10)
        {
          dataCorrection.InnerText = sfKnz10.InnerText;
        }
      }

      // Steuerfall
      XmlNode steuerfall = anmSteuern.SelectSingleNode("//" + schemaPrefix + "Steuerfall", _nsmgr);
      if (null != steuerfall)
      {
        // Mandant and Unternehmer are always removed from Steuerfall. Berater is removed only when
        // it has no inner XML, and a Berater with content is kept.
        XmlUtils.RemoveChildSafely(ref steuerfall, "Mandant", schemaPrefix, _nsmgr);
        XmlUtils.RemoveChildSafely(ref steuerfall, "Unternehmer", schemaPrefix, _nsmgr);
        XmlNode berater = steuerfall.SelectSingleNode(schemaPrefix + "Berater", _nsmgr);
        // if berater is empty --> remove it!!!
        if (null != berater && string.IsNullOrEmpty(berater.InnerXml))
        {
          XmlUtils.RemoveChildSafely(ref steuerfall, "Berater", schemaPrefix, _nsmgr);
        }
      }
    }

    /// <summary>
    /// Assures valid data fields
    /// </summary>
    /// <param name="steuerdaten">datadom element of sendingdata node</param>
    private void AssureValidDataFieldsForLstb(XmlNode steuerdaten)
    {
      // Any exception in the body is logged and rethrown as ElsterException. Its message holds the
      // current method name, taken from a new StackFrame, then a blank line and the original
      // exception's text.
      try
      {
        #region assure empty element way to be conform when validating

        if (null == steuerdaten)
        {
          return;
        }

        string prefix = "";

        XmlNode realElster = steuerdaten.SelectSingleNode("//" + ElsdatElster);
        if (realElster == null)
        {
          prefix = ElsterSchemeNameV11 + ":";
          realElster = steuerdaten.SelectSingleNode("//" + prefix + ElsdatElster, _nsmgr);
        }

        if (null == realElster)
        {
          return;
        }

        XmlNode transferHeader = realElster.SelectSingleNode(prefix + ElsdatTransferHeader, _nsmgr);
        if (null != transferHeader)
        {
          // Verfahren, DatenArt and Vorgang are overwritten with fixed LStB values whenever the
          // elements exist, whatever their content was before.
          XmlNode verfahren = transferHeader.SelectSingleNode(prefix + ElsdatVerfahren, _nsmgr);
          if (null != verfahren)
          {
            verfahren.InnerText = "ElsterLohn";
          }
          XmlNode datenArt = transferHeader.SelectSingleNode(prefix + ElsdatDatenArt, _nsmgr);
          if (null != datenArt)
          {
            datenArt.InnerText = "LStB";
          }
          XmlNode vorgang = transferHeader.SelectSingleNode(prefix + ElsdatVorgang, _nsmgr);
          if (null != vorgang)
          {
            vorgang.InnerText = "send-Auth";
          }
        }

        #endregion

        XmlNode ticketDateTime = steuerdaten.SelectSingleNode("//DateSupplied");
        if (ticketDateTime != null)
        {
          XmlNode elstDatenteil = realElster.SelectSingleNode(prefix + ElsdatElstDatenteil, _nsmgr);
          if (null != elstDatenteil)
          {
            XmlNode nutzdatenblock = elstDatenteil.SelectSingleNode(prefix + ElsdatNutzdatenblock, _nsmgr);
            if (null != nutzdatenblock)
            {
              XmlNode nutzdatenHeader = nutzdatenblock.SelectSingleNode(prefix + ElsdatNdblckNdhHeader, _nsmgr);
              if (null != nutzdatenHeader)
              {
                XmlNode ticket = nutzdatenHeader.SelectSingleNode(prefix + ElsdatNutzdatenTicket, _nsmgr);
                // Unlike the other methods, this one fills the ticket from DateSupplied only when
                // the ticket is empty, so an existing ticket is kept.
                if (null != ticket && string.IsNullOrEmpty(ticket.InnerText))
                {
                  ticket.InnerText = ticketDateTime.InnerText;
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Warn(ex, "AdaptorTools::AssureValidDataFieldsForLstb");
        StackFrame oCurrentFrame = new StackFrame();
        throw new ElsterException(String.Format("Illegal XmlData Value in method {0}{1}{1}{2}!",
                                                   oCurrentFrame.GetMethod(),
                                                   Environment.NewLine,
                                                   ex)
                                     , unchecked((int)0x80040204));
      }
    }

    /// <summary>
    /// Static so it can be bound to the DelegateOnXmlNode handler passed to
    /// ManipulateNodeListRecursive. The node must not be null.
    /// </summary>
    private static void MakeInnerTextEricValid(XmlNode node)
    {
      node.InnerText = StringUtil.GetValidEricString(node.InnerText);
    }

    /// <summary>
    /// Assures valid data fields
    /// </summary>
    /// <param name="steuerdaten">datadom element of sendingdata node</param>
    private void AssureValidDataFieldsForIncomeTaxTypes(XmlNode steuerdaten)
    {
      if (null == steuerdaten)
      {
        return;
      }

      #region check per sendingdata assuming all steuerfaelle die same schema

      string prefix = "";

      // Nutzdatenblock decides the prefix for the whole method, on the assumption that every
      // Steuerfall in the sending data uses the same schema.
      XmlNode nutzdatenblock = steuerdaten.SelectSingleNode("//" + ElsdatNutzdatenblock);
      if (nutzdatenblock == null)
      {
        prefix = ElsterSchemeNameV11 + ":";
        nutzdatenblock = steuerdaten.SelectSingleNode("//" + prefix + ElsdatNutzdatenblock, _nsmgr);
      }

      if (null == nutzdatenblock)
      {
        return;
      }
      #endregion

      // ticketMissing becomes true only when DateSupplied exists but no ticket does. That
      // guarantees ticketDateTime is not null when the ticket is created further down.
      bool ticketMissing = false;
      XmlNode ticketDateTime = steuerdaten.SelectSingleNode("//DateSupplied");
      if (ticketDateTime != null)
      {
        // ticket
        XmlNode ticket = steuerdaten.SelectSingleNode("//" + prefix + ElsdatNutzdatenTicket, _nsmgr);
        if (null != ticket)
        {
          ticket.InnerText = ticketDateTime.InnerText;
        }
        else
        {
          ticketMissing = true;
        }
      }

      string finanzamtNr = "";
      XmlNode nutzdaten = nutzdatenblock.SelectSingleNode(prefix + ElsdatNdblckNutzdaten, _nsmgr);
      if (null != nutzdaten)
      {
        string innerPrefix = prefix;
        bool isNewISchemeVersion = false;
        bool isNewNSchemeVersion = false;
        long newSchemeYear = 2021;
        // realNodeName is first sought as ElsdatNdblckJste with the outer prefix. If that matches,
        // neither new-scheme flag is set, and only the Vorsatz, Correction and Erstelldatum steps
        // below run.
        XmlNode realNodeName = nutzdaten.SelectSingleNode(innerPrefix + ElsdatNdblckJste, _nsmgr);
        if (null == realNodeName)
        {
          // Otherwise E50 is sought under each Uste year namespace from next year down to 2021,
          // and then E77 under each Euer year namespace. newSchemeYear records the matching Uste
          // year and stays 2021 when E50 is not found.
          for (int jsteYear = DateTime.Now.Year + 1; jsteYear >= 2021; jsteYear--)
          {
            string schemeContentUste = string.Format(ElsterSchemeContentUsteTemplate, jsteYear.ToString("d4"));
            string schemeNameUste = string.Format(ElsterSchemeNameUsteTemplate, jsteYear.ToString("d4"));
            innerPrefix = schemeNameUste + ":";

            _nsmgr.AddNamespace(schemeNameUste, schemeContentUste);
            realNodeName = nutzdaten.SelectSingleNode(innerPrefix + ElsdatNdblckNdE50, _nsmgr);
            if (null != realNodeName)
            {
              isNewISchemeVersion = true;
              newSchemeYear = jsteYear;
              break;
            }
          }
        }

        if (null == realNodeName)
        {
          for (int euerYear = DateTime.Now.Year + 1; euerYear >= 2021; euerYear--)
          {
            string schemeContentEuer = string.Format(ElsterSchemeContentEuerTemplate, euerYear.ToString("d4"));
            string schemeNameEuer = string.Format(ElsterSchemeNameEuerTemplate, euerYear.ToString("d4"));
            innerPrefix = schemeNameEuer + ":";

            _nsmgr.AddNamespace(schemeNameEuer, schemeContentEuer);
            realNodeName = nutzdaten.SelectSingleNode(innerPrefix + ElsdatNdblckNdE77, _nsmgr);
            if (null != realNodeName)
            {
              isNewNSchemeVersion = true;
              break;
            }
          }
        }

        if (null != realNodeName)
        {
          XmlNode jste = realNodeName.SelectSingleNode(innerPrefix + ElsdatNdblckJsteVorsatz, _nsmgr);

          if (null != jste)
          {
            XmlNode taxnr = jste.SelectSingleNode(innerPrefix + ElsdatNdblckJsteVorsatzStNr, _nsmgr);
            if (taxnr != null)
            {
              // Unlike the Ast path, spaces are not removed before the 13-character check.
              // finanzamtNr is set only when the number already has 13 characters or BundesLand is
              // present; otherwise it stays empty and Empfaenger is left alone.
              if (taxnr.InnerText.Length != 13)
              {
                XmlNode bundesland = steuerdaten.SelectSingleNode("//BundesLand");
                if (bundesland != null)
                {
                  string taxnrStr = taxnr.InnerText;
                  if (taxnrStr == "")
                  {
                    XmlNode localtaxnr = steuerdaten.SelectSingleNode("//SteuerNr");
                    if (localtaxnr != null)
                    {
                      taxnrStr = localtaxnr.InnerText;
                    }
                  }
                  long land;
                  long.TryParse(bundesland.InnerText, out land);

                  ElsterDataServer.GetFederalTaxNr(taxnrStr, land, ref finanzamtNr);

                  taxnr.InnerText = finanzamtNr;
                }
              }
              else
              {
                finanzamtNr = taxnr.InnerText;
              }
            }

            // ericvalid
            DelegateOnXmlNode handler = MakeInnerTextEricValid;
            // The handler runs after the tax number has been rewritten, so the converted number is
            // cleaned as well.
            ManipulateNodeListRecursive(jste.ChildNodes, handler);
          }

          XmlNode dataCorrection = steuerdaten.SelectSingleNode("//Correction");
          if (null != dataCorrection && dataCorrection.InnerText != "1")
          {
            // The flag is read from the wert attribute of the Feld whose nr is 3000601. As in the
            // other methods, a Correction that is already "1" is left unchanged.
            XmlNode jsteKz28 = realNodeName.SelectSingleNode(string.Format("./{0}Feld[@nr=\"3000601\"]", innerPrefix), _nsmgr);
            if (null != jsteKz28 && null != jsteKz28.Attributes && jsteKz28.Attributes.Count > 0)
            {
              XmlAttribute jsteKz28Value = jsteKz28.Attributes["wert"];
              if (null != jsteKz28Value)
              {
                dataCorrection.InnerText = jsteKz28Value.InnerText;
              }
            }
          }

          // <Erstelldatum> has to be removed in all cases due to the fact, that the inner logic of transmitting sendingdata won't create them!!!

          XmlNode erstelldatumInVorsatz = realNodeName.SelectSingleNode(string.Format("./{0}Feld[@nr=\"3002901\"]", innerPrefix), _nsmgr);
          if (null != erstelldatumInVorsatz && null != erstelldatumInVorsatz.Attributes && erstelldatumInVorsatz.Attributes.Count > 0)
          {
            realNodeName.RemoveChild(erstelldatumInVorsatz);
          }

          if (isNewISchemeVersion)
          {
            // <Allg><Unternehmen> in E50
            XmlNode ust2a = realNodeName.SelectSingleNode(innerPrefix + "USt2A", _nsmgr);
            if (null != ust2a)
            {
              XmlDocument targetFactory = steuerdaten.OwnerDocument;
              XmlNode newI50eBerErkl = ust2a.SelectSingleNode(innerPrefix + "Ber_Erkl", _nsmgr);
              if (targetFactory != null)
              {
                // For the 2021 Uste scheme, Ber_Erkl is created and prepended under USt2A when it
                // is missing, and an E3000013 child with "X" is appended when missing. For later
                // years Ber_Erkl is only read and never created.
                if (2021 == newSchemeYear)
                {
                  // add always:
                  string newSchemeContent = string.Format(ElsterSchemeContentUsteTemplate, newSchemeYear);
                  if (null == newI50eBerErkl)
                  {
                    newI50eBerErkl = GetNewChildNode(ref targetFactory, "Ber_Erkl", string.Empty, newSchemeContent);
                    ust2a.PrependChild(newI50eBerErkl);
                  }
                  if (null != newI50eBerErkl)
                  {
                    if (null != dataCorrection && dataCorrection.InnerText != "1")
                    {
                      XmlNode buerErklKz28 = newI50eBerErkl.SelectSingleNode(innerPrefix + "E3000601", _nsmgr);
                      if (null != buerErklKz28)
                      {
                        // The checkbox value is mapped to the Correction flag: "X" or "1" gives
                        // "1", and any other text, including empty, gives "0". This runs after the
                        // Feld-based assignment above, so it takes precedence.
                        dataCorrection.InnerText = (buerErklKz28.InnerText == "X" || buerErklKz28.InnerText == "1") ? "1" : "0";
                      }
                    }
                    XmlNode erklaerungsruecksendung = newI50eBerErkl.SelectSingleNode(innerPrefix + "E3000013", _nsmgr);
                    if (null == erklaerungsruecksendung)
                    {
                      erklaerungsruecksendung = GetNewChildNode(ref targetFactory, "E3000013", "X", newSchemeContent);
                      newI50eBerErkl.AppendChild(erklaerungsruecksendung);
                    }
                  }
                }
                else
                {
                  if (null != newI50eBerErkl && null != dataCorrection && dataCorrection.InnerText != "1")
                  {
                    XmlNode buerErklKz28 = newI50eBerErkl.SelectSingleNode(innerPrefix + "E3000601", _nsmgr);
                    if (null != buerErklKz28)
                    {
                      dataCorrection.InnerText = (buerErklKz28.InnerText == "X" || buerErklKz28.InnerText == "1") ? "1" : "0";
                    }
                  }
                }
              }

              // Only the name line and the address fields under Allg/Unternehmen are cleaned, and
              // each field is skipped when it is absent.
              XmlNode allg = ust2a.SelectSingleNode(string.Format("{0}Allg/{0}Unternehmen", innerPrefix), _nsmgr);
              if (null != allg)
              {
                // Unternehmen in I16: Erste Zeile Eintragung im Vordruck 1
                // "Anrede Vorname Nachname"
                XmlNode einzEintUeb = allg.SelectSingleNode(innerPrefix + "E3000901", _nsmgr);
                if (null != einzEintUeb)
                {
                  einzEintUeb.InnerText = StringUtil.GetValidEricString(einzEintUeb.InnerText);
                }
                // <Adr>
                XmlNode adr = allg.SelectSingleNode(innerPrefix + "Adr", _nsmgr);
                if (null != adr)
                {
                  XmlNode adrEinzEintEing = adr.SelectSingleNode(innerPrefix + "E3001101", _nsmgr);
                  // Straße
                  if (null != adrEinzEintEing)
                  {
                    adrEinzEintEing.InnerText = StringUtil.GetValidEricString(adrEinzEintEing.InnerText);
                  }
                  XmlNode adrPlzOrt = adr.SelectSingleNode(innerPrefix + "E3001203", _nsmgr);
                  // Postleitzahl
                  if (null != adrPlzOrt)
                  {
                    adrPlzOrt.InnerText = StringUtil.GetValidEricString(adrPlzOrt.InnerText);
                  }
                  XmlNode adrEinzEintZeil = adr.SelectSingleNode(innerPrefix + "E3001201", _nsmgr);
                  // Ort
                  if (null != adrEinzEintZeil)
                  {
                    adrEinzEintZeil.InnerText = StringUtil.GetValidEricString(adrEinzEintZeil.InnerText);
                  }
                }
              }
            }
          }
          if (isNewNSchemeVersion)
          {
            // For the EUER scheme, the name and address fields under EUER/Allg are cleaned the
            // same way as in the E50 branch.
            XmlNode euerAllg = realNodeName.SelectSingleNode(string.Format("{0}EUER/{0}Allg", innerPrefix), _nsmgr);
            if (null != euerAllg)
            {
              // Erste Zeile Eintragung im Vordruck 1
              // "Anrede Vorname Nachname"
              XmlNode nameNode = euerAllg.SelectSingleNode(innerPrefix + "E6000016", _nsmgr);
              if (null != nameNode)
              {
                nameNode.InnerText = StringUtil.GetValidEricString(nameNode.InnerText);
              }
              XmlNode streetNode = euerAllg.SelectSingleNode(innerPrefix + "E6000023", _nsmgr);        // Straße
              if (null != streetNode)
              {
                streetNode.InnerText = StringUtil.GetValidEricString(streetNode.InnerText);
              }
              XmlNode postcodeNode = euerAllg.SelectSingleNode(innerPrefix + "E6000024", _nsmgr);        // Postleitzahl
              if (null != postcodeNode)
              {
                postcodeNode.InnerText = StringUtil.GetValidEricString(postcodeNode.InnerText);
              }
              XmlNode townNode = euerAllg.SelectSingleNode(innerPrefix + "E6000025", _nsmgr);        // Ort
              if (null != townNode)
              {
                townNode.InnerText = StringUtil.GetValidEricString(string.Concat(townNode.InnerText));
              }
            }
          }
        }
      }

      // The NutzdatenHeader is handled after Nutzdaten because the Empfaenger update depends on
      // the finanzamtNr determined there.
      XmlNode nutzdatenHeader = nutzdatenblock.SelectSingleNode(prefix + ElsdatNdblckNdhHeader, _nsmgr);
      if (null != nutzdatenHeader)
      {
        if (ticketMissing)
        {
          XmlDocument factory = steuerdaten.OwnerDocument;
          // The missing ticket is created from DateSupplied, with ElsterSchemeContentV11 passed to
          // GetNewChildNode, and inserted as the header's first child.
          XmlNode newTicket = GetNewChildNode(ref factory, ElsdatNutzdatenTicket, ticketDateTime.InnerText, ElsterSchemeContentV11);
          nutzdatenHeader.InsertBefore(newTicket, nutzdatenHeader.FirstChild);
        }

        XmlNode empfaenger = nutzdatenHeader.SelectSingleNode(prefix + ElsdatEmpfaenger, _nsmgr);
        if (null != empfaenger)
        {
          // Empfaenger is replaced only when it is not four characters long and finanzamtNr has 13
          // characters; it then takes the first four, so "2893081508152" gives "2893".
          if (empfaenger.InnerText.Length != 4)
          {
            if (finanzamtNr.Length == 13)
            {
              empfaenger.InnerText = finanzamtNr.Substring(0, 4);
            }
          }
        }
      }
    }

    /// <summary>
    /// Assures valid data fields
    /// </summary>
    /// <param name="steuerdaten">datadom element of sendingdata node</param>
    private void AssureValidDataFieldsForZm(XmlNode steuerdaten)
    {
      if (null == steuerdaten)
      {
        return;
      }

      string prefix = "";

      // The prefix first comes from TransferHeader. The Nutzdatenblock lookup below may switch it
      // to the V11 prefix for the rest of the method.
      XmlNode transferHeader = steuerdaten.SelectSingleNode("//" + ElsdatTransferHeader);
      if (transferHeader == null)
      {
        prefix = ElsterSchemeNameV11 + ":";
        transferHeader = steuerdaten.SelectSingleNode("//" + prefix + ElsdatTransferHeader, _nsmgr);
      }

      if (null == transferHeader)
      {
        return;
      }

      bool ticketMissing = false;
      XmlNode ticketDateTime = steuerdaten.SelectSingleNode("//DateSupplied");
      if (ticketDateTime != null)
      {
        // ticket
        XmlNode ticket = steuerdaten.SelectSingleNode("//" + prefix + ElsdatNutzdatenTicket, _nsmgr);
        if (null != ticket)
        {
          ticket.InnerText = ticketDateTime.InnerText;
        }
        else
        {
          ticketMissing = true;
        }
      }

      XmlNode nutzdatenblock = steuerdaten.SelectSingleNode("//" + ElsdatNutzdatenblock);
      if (nutzdatenblock == null)
      {
        prefix = ElsterSchemeNameV11 + ":";
        nutzdatenblock = steuerdaten.SelectSingleNode("//" + prefix + ElsdatNutzdatenblock, _nsmgr);
      }

      if (null == nutzdatenblock)
      {
        return;
      }

      XmlNode nutzdatenHeader = nutzdatenblock.SelectSingleNode(prefix + ElsdatNdblckNdhHeader, _nsmgr);
      if (null != nutzdatenHeader)
      {
        // <NutzdatenTicket>
        if (ticketMissing)
        {
          XmlDocument factory = steuerdaten.OwnerDocument;
          // Unlike the income tax path, GetNewChildNode gets no namespace argument here.
          XmlNode newTicket = GetNewChildNode(ref factory, ElsdatNutzdatenTicket, ticketDateTime.InnerText);
          nutzdatenHeader.InsertBefore(newTicket, nutzdatenHeader.FirstChild);
        }

        XmlNode empfaenger = nutzdatenHeader.SelectSingleNode(prefix + ElsdatEmpfaenger, _nsmgr);
        if (null != empfaenger)
        {
          // The id attribute is set to "L" only if it already exists, since none is added; the
          // element text is always set to "BF".
          XmlAttributeCollection attributes = empfaenger.Attributes;
          if (attributes != null)
          {
            for (int i = 0; i < attributes.Count; i++)
            {
              if (attributes.Item(i).Name == "id")
              {
                attributes.Item(i).InnerText = "L";
                break;
              }
            }
          }
          empfaenger.InnerText = "BF";
        }
      }

      XmlNode nutzdaten = nutzdatenblock.SelectSingleNode(prefix + ElsdatNdblckNutzdaten, _nsmgr);
      if (null != nutzdaten)
      {
        XmlNode knzzm = nutzdaten.SelectSingleNode(prefix + "zm", _nsmgr);
        if (null != knzzm)
        {
          XmlAttribute version = knzzm.Attributes["version"];
          if (null != version)
          {
            // ZM versions 000002 to 000004 are raised to 000005. Any other value, and a missing
            // attribute, is left unchanged.
            if (version.InnerText == "000002" || version.InnerText == "000003" || version.InnerText == "000004")
            {
              version.InnerText = "000005";
            }
          }

          XmlNode correction = steuerdaten.SelectSingleNode("//Correction");
          // A Correction that is not already "1" is set to "1" only when meldeart is "11"; in
          // every other case it keeps its value.
          if (null != correction && correction.InnerText != "1")
          {
            // Because of the leading //, unternehmer and zm-zeilen are searched in the whole
            // document rather than only below zm.
            XmlNode unternehmer = knzzm.SelectSingleNode("//" + prefix + "unternehmer", _nsmgr);
            if (null != unternehmer)
            {
              XmlNode zmZeilen = unternehmer.SelectSingleNode("//" + prefix + "zm-zeilen", _nsmgr);
              if (null != zmZeilen)
              {
                XmlAttribute knzzmMeldeart4 = zmZeilen.Attributes["meldeart"];
                if (null != knzzmMeldeart4 && knzzmMeldeart4.InnerText == "11")
                {
                  correction.InnerText = "1";
                }
              }
            }
          }
        }
      }
    }

    private void AssureValidDataFieldsForEbalance(XmlNode steuerdaten)
    {
      if (null == steuerdaten)
      {
        return;
      }

      string prefix = string.Empty;

      XmlNode realElster = steuerdaten.SelectSingleNode("//" + ElsdatElster);
      if (realElster == null)
      {
        prefix = ElsterSchemeNameV11 + ":";
        realElster = steuerdaten.SelectSingleNode("//" + prefix + ElsdatElster, _nsmgr);
      }

      if (null == realElster)
      {
        return;
      }

      // DateSupplied overwrites the ticket when both exist, and no ticket is created when one is
      // missing.
      XmlNode ticketDateTime = steuerdaten.SelectSingleNode("//DateSupplied", _nsmgr);
      if (null != ticketDateTime)
      {
        XmlNode ticket = realElster.SelectSingleNode("//" + prefix + ElsdatNutzdatenTicket, _nsmgr);
        if (null != ticket)
        {
          ticket.InnerText = ticketDateTime.InnerText;
        }
      }

      // The namespace rewrite must come last: replacing InnerXml rebuilds all children of
      // steuerdaten from the string, so the ticket change above is carried along as text, while
      // realElster and ticket no longer belong to the document afterwards.
      steuerdaten.InnerXml = SendingDataXmlOperations.AssureValidEbalanceNamespace2016(steuerdaten.InnerXml);
    }

    #endregion
  }
}
