using System;
using System.IO;
using Microsoft.Win32;

namespace Elster.Example
{
    public static partial class Program
    {
        /// <summary>
        /// What the setup does before the host runs: the install folders (Verzeichnisse\Prog,
        /// \Daten, \Formulare, \Hilfe) below ELSTER_EXAMPLE_ROOT (default: a folder in the temp
        /// folder) unless they are set, the empty database templates in the data folder and the
        /// registration of the Visual C++ runtime.
        /// </summary>
        private static void Install()
        {
            var root = Environment.GetEnvironmentVariable("ELSTER_EXAMPLE_ROOT") ?? Path.Combine(Path.GetTempPath(), "elster-example");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Tallatix\Elektronische Steueranmeldung\Verzeichnisse"))
            {
                foreach (var name in new[] { "Prog", "Daten", "Formulare", "Hilfe" })
                {
                    var folder = key.GetValue(name) as string;
                    if (string.IsNullOrEmpty(folder))
                    {
                        folder = Path.Combine(root, name);
                        key.SetValue(name, folder);
                    }
                    Directory.CreateDirectory(folder);
                }
                foreach (var template in new[] { "MagpieTemplate.sdb", "OtterTemplate.sdb", "FalconTemplate.sdb", "ElsTemplate.dd" })
                {
                    var path = Path.Combine((string)key.GetValue("Daten"), template);
                    if (!File.Exists(path))
                        File.WriteAllText(path, string.Empty);
                }
            }
            // The Visual C++ runtime the setup installs with the native ELSTER libraries.
            foreach (var platform in new[] { "x86", "x64" })
            {
                using (var runtime = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + platform))
                {
                    runtime.SetValue("Installed", 1);
                    runtime.SetValue("Major", 14);
                    runtime.SetValue("Minor", 40);
                }
            }
        }
    }
}
