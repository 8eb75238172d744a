/*
 * Gives each test a temporary folder of its own, with a company subfolder holding SAMPLE.json and
 * an empty documents folder. SAMPLE.json is either the built-in sample or JSON the test supplies.
 * Tests then use it in one of two ways. Run copies the program there, starts it in its own process
 * and returns its output. Open builds the stub bases in the test's process, and Console captures
 * what is logged. ReadCompany reads the saved file back either way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Objets100cLib;
using Xunit;

// Program logs to the console, which some tests read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImportPropals.Tests
{
    /// <summary>
    /// A folder of the test's own holding the built program, its config, documents and a copy of
    /// the sample company.
    /// </summary>
    internal sealed class TestCompany
    {
        /// <summary>
        /// A new GUID in N form, 32 hex digits without hyphens, so no two instances share a folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ImportPropals.Tests", Guid.NewGuid().ToString("N"));
        public string Documents => Path.Combine(Dir, "documents");
        public string CompanyFile => Path.Combine(Dir, "company", "SAMPLE.json");

        public TestCompany(string companyJson = null)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "company"));
            Directory.CreateDirectory(Documents);
            // With no JSON given, the sample company copied to the test output folder is used.
            File.WriteAllText(CompanyFile, companyJson ?? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "company", "SAMPLE.json")));
        }

        public static string Xml(params string[] estimates)
        {
            // For example, Xml("<id>1</id>") gives
            // "<export><gemology_devis><id>1</id></gemology_devis></export>".
            return "<export>" + string.Concat(estimates.Select(e => $"<gemology_devis>{e}</gemology_devis>")) + "</export>";
        }

        public string AddDocument(string name, string content)
        {
            string path = Path.Combine(Documents, name);
            File.WriteAllText(path, content);
            return path;
        }

        public JObject ReadCompany() => JObject.Parse(File.ReadAllText(CompanyFile));

        /// <summary>Runs the built program from this folder and returns what it printed.</summary>
        public string Run(string databaseName = "SAMPLE", bool withConfig = true)
        {
            // The program runs from Dir, so the stub resolves the config's "company" server
            // against Dir and lands on this folder's SAMPLE.json. Overwriting lets Run be called
            // more than once.
            foreach (string file in new[] { "ImportPropals.dll", "ImportPropals.runtimeconfig.json", "Objets100cLib.dll", "Newtonsoft.Json.dll", "NLog.dll", "NLog.config" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Dir, file), true);
            if (withConfig)
            {
                Directory.CreateDirectory(Path.Combine(Dir, "configurations"));
                File.WriteAllText(Path.Combine(Dir, "configurations", "config.json"),
                    new JObject { ["DatabaseServer"] = "company", ["DatabaseName"] = databaseName, ["compteCollectif"] = "411000" }.ToString());
            }
            // Only standard output is redirected; errors still go to the test runner's console.
            var start = new ProcessStartInfo("dotnet", Path.Combine(Dir, "ImportPropals.dll")) { RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                // The output is read to the end before waiting, so a full pipe buffer cannot block
                // the child process while the test waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Every run is expected to exit with 0, even the runs whose import fails.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        /// <summary>Opens both bases on this company in the test's own process.</summary>
        public (BSCPTAApplication100c, BSCIALApplication100c) Open()
        {
            // CompanyServer is absolute, so Path.Combine drops the application's base directory
            // and the stub opens this test's file.
            var baseCpta = new BSCPTAApplication100c { CompanyServer = Path.Combine(Dir, "company"), CompanyDatabaseName = "SAMPLE" };
            baseCpta.Open();
            // The commercial base is opened after the accounting base, because its Open takes the
            // company data the accounting base loaded.
            var gc = new BSCIALApplication100c { CptaApplication = baseCpta };
            gc.Open();
            return (baseCpta, gc);
        }

        /// <summary>Runs an action and returns what Program logged to the console meanwhile.</summary>
        public static string Console(Action action)
        {
            var writer = new StringWriter();
            TextWriter previous = System.Console.Out;
            System.Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                // The previous writer is restored even when the action throws, so later tests
                // write to the real console.
                System.Console.SetOut(previous);
            }
            return writer.ToString();
        }
    }
}
