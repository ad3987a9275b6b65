using System;
using System.IO;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.Elster.DbUtilities
{
    /// <summary>
    /// Where the ELSTER databases of a data path live.
    /// </summary>
    public static class ElsterDatabasePath
    {
        /// <summary>
        /// The database folder of the given data path. Without a data path, the folder below the
        /// installation data folder (and the given application or program id) is taken. A path
        /// that already is a database folder is returned as it is.
        /// </summary>
        public static string ValidElsterDatabasePath(string dataPath, string id)
        {
            if (string.IsNullOrEmpty(dataPath))
            {
                dataPath = string.IsNullOrEmpty(id)
                    ? ElsterDbDeclarations.ElsterDataPath
                    : Path.Combine(ElsterDbDeclarations.ElsterDataPath, id);
            }

            var trimmed = dataPath.TrimEnd('\\', '/');
            var databasePath = FileUtils.GetValidElsterDatabaseSubdirectory(trimmed);
            return string.Equals(Path.GetFileName(trimmed), Path.GetFileName(databasePath), StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : databasePath;
        }
    }
}
