using System;

namespace Lannetra.Components.ElsterInternals
{
	/// <summary>
	/// Provides methods to handle XML operations for sending methods of Elster.
	/// </summary>
	public static partial class SendingDataXmlOperations
	{
		/// <summary>
		/// Returns the specified data part of a Elster object.
		/// </summary>
		/// <param name="elster">The Elster object from where to take the value.</param>
		/// <returns>The single child element of <paramref name="elster"/>.DatenTeil.</returns>
		/// <exception cref="ArgumentException">DatenTeil is missing, empty or has
		/// more than one item.</exception>
		private static dynamic GetDatenTeil(dynamic elster)
		{
			// Bound at runtime through the dynamic binder: a missing DatenTeil member throws a
			// binder exception, not the ArgumentException below.
			dynamic datenTeil = elster.DatenTeil;

			if (datenTeil == null)
			{
				throw new ArgumentException("DatenTeil must be defined.", "elster");
			}

			// Length is resolved at runtime, so DatenTeil must expose it, as an array does.
			if (datenTeil.Length == 0)
			{
				throw new ArgumentException("DatenTeil must not be empty.", "elster");
			}

			if (datenTeil.Length > 1)
			{
				throw new ArgumentException("DatenTeil must not have multiple items.", "elster");
			}

			// The checks above guarantee exactly one item, so index zero always exists.
			return datenTeil[0];
		}
	}
}
