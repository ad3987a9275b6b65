/*
 * Holds the identifying fields of one tax case: tax type, company name, tax number, tax ID, year
 * and code. The setters are internal, so code outside the assembly can only read them.
 */
using System;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.ElsterUtilities
{
	public class TaxCaseIdentifier
	{
		public TaxCaseIdentifier()
		{
			ElsterTaxType = default(ElsterTaxType);
			CompanyName = String.Empty;
			TaxNr = String.Empty;
			TaxId = String.Empty;
			// Year and Code start at -1 and the strings at empty, so an instance that was never
			// filled in can be told apart from a real case.
			Year = -1;
			Code = -1;
		}

		public TaxCaseIdentifier(ElsterTaxType elsterTaxType, string companyName, string taxNr, string taxId, int year, int code)
		{
			ElsterTaxType = elsterTaxType;
			CompanyName = companyName;
			TaxNr = taxNr;
			TaxId = taxId;
			Year = year;
			Code = code;
		}

		public ElsterTaxType ElsterTaxType { get; internal set; }
		public string CompanyName { get; internal set; }
		public string TaxNr { get; internal set; }
		public string TaxId { get; internal set; }
		public int Year { get; internal set; }
		public int Code { get; internal set; }
	}
}
