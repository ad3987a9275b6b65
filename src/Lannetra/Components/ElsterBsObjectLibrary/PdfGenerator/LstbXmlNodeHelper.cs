/*
 * Finds the kind of an LStB XML node and its personnel number, using XPath with the caller's
 * namespace manager. The kind decides which path the number is read from.
 */
using System.Xml;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
	internal static class LstbXmlNodeHelper
	{
		public enum LstbType
		{
			Before2016 = 0,
			/// <summary>
			/// OriginProcess is an alias of Before2016; both have the value 0.
			/// </summary>
			OriginProcess = Before2016,
			New = 1,
			Correction = 2,
			Storno = 3
		}

		/// <summary>
		/// Checks run in this order: an IsCorrection flag of exactly "true" gives Correction, then
		/// an IsStorno flag gives Storno, then any Info child gives New. A node with none of these
		/// is Before2016. Because a correction also has Info, the order matters.
		/// </summary>
		public static LstbType GetLstbType(XmlNode lstbXmlNode, XmlNamespaceManager nsManager, string lstbNsPrefix, string lstbStornoNsPrefix)
		{
			var isCorrection = lstbXmlNode.SelectSingleNode($"./{lstbNsPrefix}Info/{lstbNsPrefix}IsCorrection", nsManager);

			if (isCorrection != null && isCorrection.InnerText.Equals("true"))
			{
				return LstbType.Correction;
			}

			var isStorno = lstbXmlNode.SelectSingleNode($"./{lstbStornoNsPrefix}:Info/{lstbStornoNsPrefix}:IsStorno", nsManager);

			if (isStorno != null && isStorno.InnerText.Equals("true"))
			{
				return LstbType.Storno;
			}

			var lstbInfo = lstbXmlNode.SelectSingleNode($"./{lstbNsPrefix}Info", nsManager);

			if (lstbInfo != null)
			{
				return LstbType.New;
			}

			return LstbType.Before2016;
		}

        /// <summary>
        /// Before2016 reads Allgemein/Ordnungsmerkmal, Storno reads Info/PersonnelNumber in its own
        /// namespace, and New and Correction read Info/PersonnelNumber. Returns null when the node
        /// is missing.
        /// </summary>
        public static string GetPersonnelNumber(LstbType lstbType, XmlNode lstbXmlNode, XmlNamespaceManager nsManager, string lstbNsPref, string lstbStornoNsPrefix)
        {
            XmlNode ordnungsMerkmal;

            switch (lstbType)
            {
                case LstbType.Before2016:
                    ordnungsMerkmal = lstbXmlNode.SelectSingleNode($"{lstbNsPref}Allgemein/{lstbNsPref}Ordnungsmerkmal", nsManager);
                    break;
                
                case LstbType.Storno:
                    ordnungsMerkmal = lstbXmlNode.SelectSingleNode($"{lstbStornoNsPrefix}:Info/{lstbStornoNsPrefix}:PersonnelNumber", nsManager);
                    break;

                default:
                    ordnungsMerkmal = lstbXmlNode.SelectSingleNode($"{lstbNsPref}Info/{lstbNsPref}PersonnelNumber", nsManager);
                    break;
            }

            return ordnungsMerkmal?.InnerText;
        }
   }
}
