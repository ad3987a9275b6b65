/*
 * Translates the database tax type and status enums to and from their text forms. It relies on
 * TaxTypeIdent for the ELSTER data names and on the plain enum names for everything else. The tax
 * type enum is treated as numerically aligned with ElsterTaxType up to Uste, so values in that
 * range are cast directly between the two enums.
 */
using System;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.Elster.DataServer
{
    /// <summary>
    /// Conversions between the database enums and their texts. Tax types are written as the
    /// ELSTER data names ("UStVA", "LStB", "ElstamAn", ...); the first 14 tax types share their
    /// numbers with <see cref="ElsterTaxType"/>.
    /// </summary>
    public static class DataTools
    {
        /// <summary>
        /// Upper bound of the shared numbering; values above it have no ElsterTaxType counterpart.
        /// </summary>
        private const int LastElsterTaxType = (int)ElsterDbDeclarations.TaxType.Uste;

        public static ElsterDbDeclarations.TaxType GetTaxTypeFromTaxTypeString(string taxType)
        {
            // ELSTER data names are tried first and the number is cast across; other text falls
            // back to a case-insensitive match on the enum's own names, and anything else,
            // including null, yields Undefined.
            var elsterTaxType = TaxTypeIdent.GetTaxTypeFromTaxTypeString(taxType);
            if (elsterTaxType != ElsterTaxType.Undefined)
                return (ElsterDbDeclarations.TaxType)(int)elsterTaxType;

            ElsterDbDeclarations.TaxType result;
            return Enum.TryParse(taxType, true, out result) ? result : ElsterDbDeclarations.TaxType.Undefined;
        }

        public static string GetTaxTypeAsString(ElsterDbDeclarations.TaxType taxType)
        {
            switch (taxType)
            {
                // Undefined maps to an empty string, the shared types to their ELSTER data names,
                // and any other value to its enum name, which GetTaxTypeFromTaxTypeString parses
                // back.
                case ElsterDbDeclarations.TaxType.Undefined: return string.Empty;
                case ElsterDbDeclarations.TaxType.Ustva: return TaxTypeIdent.ElsdatUstva;
                case ElsterDbDeclarations.TaxType.Lsta: return TaxTypeIdent.ElsdatLsta;
                case ElsterDbDeclarations.TaxType.Lstb: return TaxTypeIdent.ElsdatLstb;
                case ElsterDbDeclarations.TaxType.Ustdv: return TaxTypeIdent.ElsdatUstdv;
                case ElsterDbDeclarations.TaxType.Este: return TaxTypeIdent.ElsdatEste;
                case ElsterDbDeclarations.TaxType.Zm: return TaxTypeIdent.ElsdatZm;
                case ElsterDbDeclarations.TaxType.Ebilanz: return TaxTypeIdent.ElsdatEbilanz;
                case ElsterDbDeclarations.TaxType.Eueronline: return TaxTypeIdent.ElsdatEueR;
                case ElsterDbDeclarations.TaxType.ElstamAn: return TaxTypeIdent.ElsdatElstamAn;
                case ElsterDbDeclarations.TaxType.ElstamAb: return TaxTypeIdent.ElsdatElstamAb;
                case ElsterDbDeclarations.TaxType.ElstamUm: return TaxTypeIdent.ElsdatElstamUm;
                case ElsterDbDeclarations.TaxType.ElstamAenListAbh: return TaxTypeIdent.ElsdatElstamAenListAbh;
                case ElsterDbDeclarations.TaxType.Uste: return TaxTypeIdent.ElsdatUstE;
                default: return taxType.ToString();
            }
        }

        public static ElsterDbDeclarations.StatusIDs GetStatusEnum(string status)
        {
            ElsterDbDeclarations.StatusIDs result;
            // Case-insensitive match on the enum names, which is the form SetStatus writes through
            // ToString; null or unknown text gives UNDEFINED.
            return Enum.TryParse(status, true, out result) ? result : ElsterDbDeclarations.StatusIDs.UNDEFINED;
        }

        public static ElsterTaxType GetElsterTaxType(ElsterDbDeclarations.TaxType taxType)
        {
            // Casts only within the shared range and returns Undefined above it.
            return (int)taxType <= LastElsterTaxType ? (ElsterTaxType)(int)taxType : ElsterTaxType.Undefined;
        }
    }
}
