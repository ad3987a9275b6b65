using System.Linq;
using Lannetra.Components.ElsterUtilities;

// ReSharper disable CheckNamespace
namespace Lannetra.Components.ElsterInternals.TaxDataAccess
	// ReSharper restore CheckNamespace
{
	/// <summary>
	/// Reads a payroll tax return (LStA) and counts the employees it reports.
	/// </summary>
	public class LstaSending
	{
		#region Private fields

		readonly EricXmlDataAccess _dataProvider;

		#endregion

		/// <summary>
		///     Initializes a new instance of the <see cref="LstaSending" /> class.
		/// </summary>
		/// <param name="lstaSending">The lsta sending.</param>
		public LstaSending(string lstaSending)
		{
			_dataProvider = EricXmlDataAccess.Create(lstaSending);
		}

		/// <summary>
		///     Gets the number of employees in total from gross amounts.
		/// </summary>
		/// <value>The number of employees in total from gross amounts.</value>
		public int NumberOfEmployees { get { return GetNumberOfEmployees(_dataProvider); } }

		/// <summary>
		/// Sums Kz86 over all transfer data sets, using the newest yearly namespace that gives a
		/// non-zero total.
		/// </summary>
		static int GetNumberOfEmployees(EricXmlDataAccess dataProvider)
		{
			var totalNumberOfEmployees = 0;
			var assessmentYear = System.DateTime.Now.Year;

			// Starts one year past the current one. In 2025 it tries 2026, then 2025, down to
			// 2021.
			for (var year = assessmentYear + 1; year >= 2021; year--)
			{
				// The namespace is built by putting the four-digit year in place of "2021" in the
				// base namespace.
				var nameSpace = (System.Xml.Linq.XNamespace)string.Format(dataProvider.AnmeldungssteuernLstaNamespace.NamespaceName.Replace("2021", "{0}"), year.ToString("d4"));

				// SingleOrDefault throws if one data set has more than one Kz86, and a Kz86 that
				// is not a number throws FormatException.
				totalNumberOfEmployees = dataProvider.TransferData.Select(d => d.Data.Descendants(nameSpace + "Kz86").SingleOrDefault()).Where(nodeKz86 => nodeKz86 != null).Sum(nodeKz86 => System.Convert.ToInt32(nodeKz86.Value));
				if(totalNumberOfEmployees != 0)
					break;
			}
			// If every yearly namespace gives zero, the plain Elster namespace is tried last. A
			// total that really is zero also takes this path.
			if (totalNumberOfEmployees == 0)
			totalNumberOfEmployees = dataProvider.TransferData.Select(d => d.Data.Descendants(dataProvider.ElsterNamespace + "Kz86").SingleOrDefault()).Where(nodeKz86 => nodeKz86 != null).Sum(nodeKz86 => System.Convert.ToInt32(nodeKz86.Value));

			return totalNumberOfEmployees;
		}
	}
}
