using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Elster.Tests
{
    /// <summary>
    /// Sets the install settings an installer would write (Mono keeps the registry in files) to
    /// fresh folders on this machine, once per test run.
    /// </summary>
    public static class TestEnvironment
    {
        public const string ElsterKey = @"SOFTWARE\Tallatix\Elektronische Steueranmeldung";

        private static readonly Lazy<string> RootFolder = new Lazy<string>(Install);

        public static string Root { get { return RootFolder.Value; } }

        public static string ProgDir { get { return Path.Combine(Root, "Prog"); } }

        public static string DataDir { get { return Path.Combine(Root, "Daten"); } }

        /// <summary>The example's software certificate (PKCS#12, PIN 123456).</summary>
        public static string CertificateFile([CallerFilePath] string thisFile = "")
        {
            return Path.Combine(Path.GetDirectoryName(thisFile), "..", "example", "data", "certificate-pin-123456.pfx");
        }

        /// <summary>A new empty folder below the test root.</summary>
        public static string NewFolder(string name)
        {
            var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        private static string Install()
        {
            var root = Path.Combine(Path.GetTempPath(), "elster-tests-" + Guid.NewGuid().ToString("N"));
            using (var key = Registry.LocalMachine.CreateSubKey(ElsterKey + @"\Verzeichnisse"))
            {
                foreach (var name in new[] { "Prog", "Daten", "Formulare", "Hilfe" })
                {
                    var folder = Path.Combine(root, name);
                    Directory.CreateDirectory(folder);
                    key.SetValue(name, folder);
                }
            }
            // The database templates the installer puts into the data folder: empty SQLite files
            // (the tables are created on open) and a key file with an empty password.
            foreach (var template in new[] { "MagpieTemplate.sdb", "OtterTemplate.sdb", "FalconTemplate.sdb", "ElsTemplate.dd" })
            {
                File.WriteAllText(Path.Combine(root, "Daten", template), string.Empty);
            }
            return root;
        }
    }
}
