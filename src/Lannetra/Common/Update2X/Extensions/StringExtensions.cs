/*
 * Adds a substring extension that does not throw on a null string or on out-of-range arguments.
 */
namespace Lannetra.Common.Update2X.Extensions
{
#nullable enable
	using System.Linq;

	public static class StringExtensions
	{
		public static string SafeSubstring(this string value, int startIndex, int length)
		{
			// A null value counts as empty, and Skip and Take just shorten the result, so
			// "abc".SafeSubstring(1, 5) gives "bc".
			return new(((value ?? string.Empty).Skip(startIndex).Take(length)).ToArray());
		}
	}
#nullable disable
}
