/*
 * Pairs XBRL taxonomy namespace strings with version labels in a fixed array, in ascending label
 * order from 5.0 to 6.8. Each namespace and each label appears once. Get is the only way in, and
 * finding the entry for a given namespace is left to the caller.
 */
using System;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    // Mapping of taxonomie namespace to current version
    // Started at version 5.0 
    // also see http://www.xbrl.de/taxonomien/GeschaeftspartnerBerichtsdatenBasis.htm
    public static class TaxonomyMap
    {
        /// <summary>
        /// Returns the shared static array itself, not a copy. An element one caller assigns
        /// through the result is seen by every later caller, although each tuple is read-only.
        /// </summary>
        public static Tuple<string, string>[] Get()
        {
            return Taxonomies;
        }

        /// <summary>
        /// Static field initialization runs before Get first executes, so declaring the field below
        /// Get is harmless. Item1 holds the namespace and Item2 the version label.
        /// </summary>
        private static readonly Tuple<string, string>[] Taxonomies =
            {
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2011-09-14", "5.0"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2012-06-01", "5.1"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2013-04-30", "5.2"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2014-04-02", "5.3"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2015-04-03", "5.4"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2016-04-01", "6.0"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2017-04-01", "6.1"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2018-04-01", "6.2"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2019-04-01", "6.3"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2020-04-01", "6.4"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2021-04-14", "6.5"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2022-05-02", "6.6"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2023-04-01", "6.7"),
                new Tuple<string, string>("http://www.xbrl.de/taxonomies/de-gcd-2024-04-01", "6.8")
            };
    }
}
