using System.IO;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// File helpers for the ELSTER databases and their templates.
    /// </summary>
    public static class FileUtils
    {
        /// <summary>Name of the folder below a data path that holds the ELSTER databases.</summary>
        private const string ElsterDatabaseSubdirectory = "Elster";

        /// <summary>
        /// The folder below the given data path that holds the ELSTER databases; empty for an
        /// empty path.
        /// </summary>
        public static string GetValidElsterDatabaseSubdirectory(string dataPath)
        {
            if (string.IsNullOrEmpty(dataPath))
                return string.Empty;

            return Path.Combine(dataPath.TrimEnd('\\', '/'), ElsterDatabaseSubdirectory);
        }

        /// <summary>
        /// Makes sure <paramref name="fileName"/> exists in the target folder: when it is missing,
        /// the template of the source folder is copied there under that name.
        /// </summary>
        public static bool AssureExistingFileInTargetPath(string sourcePath, string targetPath, string fileName, string templateName)
        {
            if (string.IsNullOrEmpty(targetPath))
                return false;

            var target = Path.Combine(targetPath, fileName);
            if (File.Exists(target))
                return true;

            var template = Path.Combine(sourcePath ?? string.Empty, templateName);
            if (!File.Exists(template))
                return false;

            Directory.CreateDirectory(targetPath);
            File.Copy(template, target);
            return true;
        }

        /// <summary>
        /// As <see cref="AssureExistingFileInTargetPath"/>, and the file is made writable (a
        /// copied template may carry the read-only flag).
        /// </summary>
        public static bool AssureExistingAndWritableFileInTargetPath(string sourcePath, string targetPath, string fileName, string templateName)
        {
            if (!AssureExistingFileInTargetPath(sourcePath, targetPath, fileName, templateName))
                return false;

            var target = Path.Combine(targetPath, fileName);
            File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
            return true;
        }

        /// <summary>
        /// Writes the text into the file of that name in the log folder, UTF-8 encoded, when the
        /// user option Utf8 is set; otherwise nothing is written.
        /// </summary>
        public static void WriteStringAsTextFileWithGivenEncodingIfUtf8RegKeyIsSet(string fileName, string text)
        {
            if (!Options.IsUtf8RegKeySet)
                return;

            Directory.CreateDirectory(Options.ElsterLogDir);
            File.WriteAllText(Path.Combine(Options.ElsterLogDir, fileName), text, System.Text.Encoding.UTF8);
        }
    }
}
