/*
 * Validates a caller-supplied minimum Elster version and throws unless it is set and no higher
 * than the installed version.
 */
using System;
using System.IO;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterModuleWrapper
{
    public partial class Main : IDisposable
    {
        private static void AssureExpectedMinimumElsterVersion(Version expectedMinimumElsterVersion)
        {
            // A zero major version counts as not given, so a default-constructed Version such as
            // 0.0 fails here before the installed version is checked.
            if (expectedMinimumElsterVersion.Major == 0)
            {
                throw new InvalidDataException("Elster version parameter is not given.");
            }

            if (!ElsterVersion.IsGivenVersionLowerEqualThanInstalledElsterVersion(expectedMinimumElsterVersion))
            {
                throw new NotSupportedException("The expected minimum Elster version " + expectedMinimumElsterVersion +
                                                " is not installed yet.");
            }
        }
    }
}
