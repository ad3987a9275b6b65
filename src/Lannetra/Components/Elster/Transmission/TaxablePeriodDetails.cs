// ReSharper disable once CheckNamespace
namespace Lannetra.Components.Elster.Transmission
{
	using System;
	using System.Globalization;
	using Lannetra.Components.Elster.DbDeclarations;
	using Lannetra.Components.Elster.TransmissionInterfaces;


	/// <summary>
	/// Builder for <see cref="ITaxablePeriodDetails">Info-ID Value object</see>
	/// </summary>
	public class TaxablePeriodDetails : ITaxablePeriodDetails
	{
		private readonly TaxablePeriodType _type;
		private readonly int _value;
		private readonly int _year;
		private readonly DateTime _from;
		private readonly DateTime _to;

		#region factory methods

		/// <summary>
		/// Creates the specified tax type.
		/// </summary>
		/// <param name="taxType">Type of the tax.</param>
		/// <param name="code">The code.</param>
		/// <param name="year">The year.</param>
		/// <returns></returns>
		public static ITaxablePeriodDetails Create(
			ElsterDbDeclarations.TaxType taxType,
			int code,
			int year)
		{

			// Only a wage tax certificate code above 1000000 is treated as a date range; smaller
			// codes fall through to the period codes below.
			if (taxType == ElsterDbDeclarations.TaxType.TaxTypeLstb && code > 1000000)
			{
				return CreateForLstb(code, year);
			}

			{
				TaxablePeriodType type;
				int value;
				// Accepted codes: 1-12 months, 41-44 quarters as 1-4, 19 the whole year; any other
				// code returns null.
				if (code >= 1 && code <= 12) // monthly
				{
					type = TaxablePeriodType.Monthly;
					value = code;
				}
				else if (code >= 41 && code <= 44) // quartly
				{
					type = TaxablePeriodType.Quartly;
					value = code - 40;
				}
				else if (code == 19) // yearly
				{
					type = TaxablePeriodType.Yearly;
					// -1 marks that the period has no month or quarter number.
					value = -1;
				}
				else
					return null;

				return new TaxablePeriodDetails(type, value, year);
			}
		}

		public static ITaxablePeriodDetails CreateForLstb(int code, int year)
		{
			// A code of 1013112 becomes "01013112", a 1 Jan to 31 Dec range that is handled as a
			// special case.
			string periodString = Convert.ToString(code, CultureInfo.InvariantCulture);
			if (periodString.Length == 7)
			{
				// A 7 digit period number (DDMMDDMM) has lost the leading zero of its first day.
				periodString = periodString.PadLeft(8, '0');
			}

			DateTime from, to;
			if (periodString == "01013112")
			{
				from = new DateTime(year, 1, 1);
				to = new DateTime(year, 12, 31);
			}
			else
			{

				// Digits are read as DDMM for the start and DDMM for the end, e.g. "01033103"
				// gives 1 Mar to 31 Mar; an invalid day or month throws.
				from = new DateTime(
					year,
					Convert.ToInt32(periodString.Substring(2, 2), CultureInfo.InvariantCulture),
					Convert.ToInt32(periodString.Substring(0, 2), CultureInfo.InvariantCulture));

				to = new DateTime(
						year,
						Convert.ToInt32(periodString.Substring(6, 2), CultureInfo.InvariantCulture),
						Convert.ToInt32(periodString.Substring(4, 2), CultureInfo.InvariantCulture));
			}

			return new TaxablePeriodDetails(from, to, year);
		}

		#endregion

		/// <summary>
		/// Formats the taxable period to user readable string represenation
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Instances built by CreateForLstb always have type Adhoc, so they print as a date
			// range.
			return ToString(_type);
		}
		/// <summary>
		/// Formats the taxable period to user readable string represenation
		/// </summary>
		/// <returns></returns>
		public string ToString(TaxablePeriodType type)
		{
			switch (type)
			{
				case TaxablePeriodType.Default:
					return string.Empty;
				case TaxablePeriodType.Monthly:
					// With a value of -1 the month comes from the end date, so periods without a
					// month number still print a name.
					return string.Format("{0} {1}", _value == -1 ? GetMonth(_to.Month) : GetMonth(_value), _year);
				case TaxablePeriodType.Quartly:
					return string.Format("{0}. Quartal {1}", _value, _year);
				case TaxablePeriodType.Yearly:
					return string.Format("{0}", _year);
				case TaxablePeriodType.Adhoc:
					// Prints e.g. "2024 (Zeitraum 01.03. - 31.03.2024)"; the year is used twice.
					return string.Format("{2} (Zeitraum {0} - {1}{2})",
						_from.ToString("dd.MM.", CultureInfo.InvariantCulture),
						_to.ToString("dd.MM.", CultureInfo.InvariantCulture),
						_year);
				// A range from January to December prints as the year alone; any other range
				// prints as the name of the end month.
				case TaxablePeriodType.Lstb:
					return _from.Month == 1 && _to.Month == 12
						? ToString(TaxablePeriodType.Yearly)
						: ToString(TaxablePeriodType.Monthly);
			}
			throw new ArgumentOutOfRangeException("_type", "The given TaxablePeriodType is not valid");
		}

		#region ctor

		/// <summary>
		/// Initializes a new instance of the <see cref="TaxablePeriodDetails"/> class.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="value">The value.</param>
		/// <param name="year">The year.</param>
		internal TaxablePeriodDetails(TaxablePeriodType type, int value, int year)
		{
			_year = year;
			_value = value;
			_type = type;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TaxablePeriodDetails"/> class.
		/// </summary>
		/// <param name="from">From.</param>
		/// <param name="to">To.</param>
		/// <param name="year">The year.</param>
		internal TaxablePeriodDetails(DateTime from, DateTime to, int year)
		{
			_year = year;
			_value = -1;
			_type = TaxablePeriodType.Adhoc;
			_from = from;
			_to = to;
		}

		#endregion

		#region helpers

		private static string GetMonth(int monthId)
		{
			// Only 1 to 12 are valid; any other value throws.
			return monthId switch
			{
				1 => "Januar",
				2 => "Februar",
				3 => "März",
				4 => "April",
				5 => "Mai",
				6 => "Juni",
				7 => "Juli",
				8 => "August",
				9 => "September",
				10 => "Oktober",
				11 => "November",
				12 => "Dezember",
				_ => throw new ArgumentOutOfRangeException(),
			};
		}

		#endregion
	}
}
