/*
 * Holds one tax view's display data, print form and protocol texts, and cleans SubdirectoryName
 * and CompanyName as they are assigned by replacing each of the characters / : * ? " < > | with an
 * underscore.
 */
using System;
using System.Linq;

namespace Lannetra.Components.ElsterBsObjectLibrary
{
    public class ElsterTaxView : ElsterBase
    {
        private string _subdirectoryName;
        private string _companyName;

        public string DisplayName { get; set; }

        public TaxViewType ViewType {get; set;}

        public object Content { get; set; }

        public string PrintForm {get; set;}

        public Elster.DbDeclarations.ElsterDbDeclarations.PrintActionType ActionType {get; set;}

        public string ProtocolXml {get; set;}

        public string FehlerXml {get; set;}

        public string SaveName { get; set; }

        public string SubdirectoryName
        {
            get => _subdirectoryName;
            set => _subdirectoryName = ReplaceIllegalChars(value);
        }

        public string CompanyName
        {
            get => _companyName;
            set => _companyName = ReplaceIllegalChars(value);
        }
        private static string ReplaceIllegalChars(string value)
        {
            var originalString = value;
            var illegalChars = @"/:*?""<>|";
            // Only illegal characters that occur in the value are visited, and each Replace swaps
            // every occurrence, so "a:b|c" becomes "a_b_c". A null value throws
            // ArgumentNullException from Any once the loop starts.
            foreach (var illegal in illegalChars.Where(illegal => originalString.Any(x => x == illegal)))
            {
                originalString = originalString.Replace(illegal, '_');
            }

            return originalString;
        }
    }
}
