/*
 * Each test copies Sample.ap13 into a fresh temporary root and writes a customer ID file beside
 * the test binaries. Run then calls the same entry point as Main with the console redirected, and
 * the tests check the captured report lines and the files written to the Export folder. Dispose
 * removes the root; the registry key is cleaned up by the test that creates it. The expected names
 * and values come from the sample project as read by the Siemens.Engineering stub.
 */
using GenericUnits.CodeExporters;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The tests share the customer ID file and the registry key.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace V13Exporter.Tests
{
    public class ExporterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random root.
        /// </summary>
        private readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// The same path the entry point's customer ID check uses. It lies outside Root, so Dispose
        /// leaves it, and every constructor rewrites it; this restores it after the test that
        /// deletes it.
        /// </summary>
        private readonly string CustomerIDFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiemensTIAOpennessCustomerID.xml");
        private readonly string Project;
        private readonly string Target;

        public ExporterTests()
        {
            // The project sits alone in Sample, with Export beside it rather than inside it. The
            // ZAP13 archive of that folder therefore holds only Sample.ap13.
            Project = Path.Combine(Root, "Sample", "Sample.ap13");
            Target = Path.Combine(Root, "Export");
            Directory.CreateDirectory(Path.GetDirectoryName(Project));
            // Throws if Sample.ap13 was not copied next to the test binaries.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample.ap13"), Project);
            // Only the file's existence is checked, so minimal content is enough.
            File.WriteAllText(CustomerIDFile, "<CustomerID />");
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Runs the program as Program.Main does; returns its exit code, output and errors.
        /// </summary>
        private (int Code, string Output, string Errors) Run(params string[] args)
        {
            // The original writers are restored in finally, so a throwing run cannot leave later
            // tests writing into these StringWriters.
            TextWriter output = Console.Out, errors = Console.Error;
            StringWriter newOutput = new StringWriter(), newErrors = new StringWriter();
            Console.SetOut(newOutput);
            Console.SetError(newErrors);
            try
            {
                return (GenericDefaultEntryPoint.Run(args, new Exporter()), newOutput.ToString(), newErrors.ToString());
            }
            finally
            {
                Console.SetOut(output);
                Console.SetError(errors);
            }
        }

        /// <summary>
        /// Throws FileNotFoundException when the export did not write the file, which fails the
        /// test.
        /// </summary>
        private string Exported(string fileName)
        {
            return File.ReadAllText(Path.Combine(Target, fileName));
        }

        [Fact]
        public void ExportsEachPlcOfTheProject()
        {
            var run = Run(Project, Target);

            Assert.Equal(0, run.Code);
            Assert.Equal("", run.Errors);
            Assert.Contains("Device: PLC_1, subtype CPU 1516-3 PN/DP, CPU type S7", run.Output);
            Assert.Contains("Device: PLC_2, subtype CPU 1214C DC/DC/DC, CPU type S7", run.Output);
            // A device named HMI_1 must not appear in the report at all, not even as a Device
            // line.
            Assert.DoesNotContain("HMI_1", run.Output);
            Assert.Contains("Exported Pump: FB, FBD, not protected, Pump.xml", run.Output);
            // The stub writes the block's element unchanged, so its Name attribute reaches the
            // exported XML.
            Assert.Contains("Name=\"Pump\"", Exported("Pump.xml"));
        }

        [Fact]
        public void ExportsBlocksAndTheSourceOfSclBlocks()
        {
            var run = Run(Project, Target);

            Assert.Contains("Exported Main: OB, LAD, not protected, Main.xml", run.Output);
            Assert.Contains("Exported Scale: FC, SCL, not protected, Scale.xml, Scale.SCL", run.Output);
            // Trim removes the line break that WriteAllLines adds after the source text.
            Assert.Equal("FUNCTION \"Scale\" : Real END_FUNCTION", Exported("Scale.SCL").Trim());
            // A unit that is not exported is reported by its dictionary key and leaves no file
            // behind.
            Assert.Contains("Not exported: TON_FB", run.Output);
            Assert.False(File.Exists(Path.Combine(Target, "TON_FB.xml")));
        }

        [Fact]
        public void FillsTheTemplateForAProtectedSystemDataBlock()
        {
            // Away from UTC, a local time written as UTC shows.
            string timeZone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // Clearing the cache makes TimeZoneInfo.Local be read again so the new TZ takes
            // effect; the finally does the same after restoring TZ for later tests.
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.Contains("Exported IEC_Timer_0_DB: DB, DB, protected, IEC_Timer_0_DB.xml", Run(Project, Target).Output);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", timeZone);
                TimeZoneInfo.ClearCachedData();
            }
            string xml = Exported("IEC_Timer_0_DB.xml");

            // Any leftover double brace means a template field was left unfilled.
            Assert.DoesNotContain("{{", xml);
            // A missing Created element gives an empty match and makes Parse throw. The
            // five-minute window shows the value is the export time, not a date from the project.
            DateTime created = DateTime.Parse(Regex.Match(xml, "<Created>(.*)</Created>").Groups[1].Value, null, DateTimeStyles.AdjustToUniversal);
            Assert.InRange(DateTime.UtcNow - created, TimeSpan.Zero, TimeSpan.FromMinutes(5));
            // The stub returns dates in local time. If the file held 09:30 UTC, Tokyo's +9 hours
            // turn it into 18:30 local, and the export must write 09:30Z again.
            foreach (string value in new[] { ">2016-03-02T09:30:00.000Z</CodeModifiedDate>", ">2016-03-03T10:45:00.000Z</CompileDate>", ">2016-03-01T08:00:00.000Z</CreationDate>", ">TON</InstanceOfName>", ">4</InstanceOfNumber>", ">SFB</InstanceOfType>", ">Optimized</MemoryLayout>", ">IEC_Timer_0_DB</Name>", ">7</Number>" })
                Assert.Contains(value, xml);
        }

        [Fact]
        public void ExportsTagTablesAndDataTypes()
        {
            var run = Run(Project, Target);

            Assert.Contains("Exported Inputs: TAG, XML, not protected, Inputs.xml", run.Output);
            Assert.Contains("Exported MotorData: DataType, TYPE, not protected, MotorData.xml", run.Output);
            // Tag tables and data types are written by the stub's Export as their bare elements.
            Assert.Contains("<TagTable Name=\"Inputs\" />", Exported("Inputs.xml"));
            Assert.Contains("<Datatype Name=\"MotorData\" />", Exported("MotorData.xml"));
        }

        [Fact]
        public void WritesOneZap13ArchiveOfTheProjectFolder()
        {
            var run = Run(Project, Target);

            Assert.Equal("", run.Errors);
            // The project-level ZAP13 entry is reported as not exported, yet exactly one archive
            // named after the project must appear.
            Assert.Contains("Not exported: Siemens ZAP13", run.Output);
            Assert.Equal(new[] { "Sample.zap13" }, Directory.GetFiles(Target, "*.zap13").Select(Path.GetFileName));
            using (ZipArchive archive = ZipFile.OpenRead(Path.Combine(Target, "Sample.zap13")))
                Assert.Equal(new[] { "Sample.ap13" }, archive.Entries.Select(e => e.FullName));
        }

        [Fact]
        public void ReportsTheProjectNameAndWorkbench()
        {
            var run = Run(Project, Target);

            // The appended NewLine makes the name end the line, so a longer name would not match.
            Assert.Contains("Project: Sample" + Environment.NewLine, run.Output);
            // The stub reports "V13 SP1", so the workbench string must come out without the space.
            Assert.Contains("Workbench: V13SP1" + Environment.NewLine, run.Output);
        }

        [Fact]
        public void ReportsTheOpennessFolderFromTheRegistry()
        {
            // Creating a subkey under HKEY_LOCAL_MACHINE needs rights to write it.
            const string Key = @"SOFTWARE\Siemens\Automation\_InstalledSW\TIAP13\TIA_Opns";
            // The first run happens before the key exists, so the machine must not already have
            // it.
            Assert.Contains("Openness setup folder: not found", Run(Project, Target).Output);

            // The stored Path ends with a separator, and the expected folder is PublicAPI\V13
            // under it. For example, a value of C:\Temp\abc\ is reported as
            // C:\Temp\abc\PublicAPI\V13.
            string publicAPI = Directory.CreateDirectory(Path.Combine(Root, "PublicAPI", "V13")).FullName;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
                key.SetValue("Path", Root + Path.DirectorySeparatorChar);
            try
            {
                Assert.Contains("Openness setup folder: " + publicAPI + Environment.NewLine, Run(Project, Target).Output);
            }
            finally
            {
                // Deleted even when the assertion fails, so later runs again see "not found".
                Registry.LocalMachine.DeleteSubKeyTree(Key);
            }
        }

        [Fact]
        public void RefusesWrongArgumentsAMissingCustomerIDAndOtherVersions()
        {
            // With one argument the usage message goes to standard error and the exit code is 1.
            var usage = Run(Project);
            Assert.Equal(1, usage.Code);
            Assert.Contains("Usage", usage.Errors);

            // The stub's Open refuses any path not ending in .ap13. Its message is expected on
            // standard output, with a separate update hint on standard error.
            string oldProject = Path.ChangeExtension(Project, ".ap12");
            File.Copy(Project, oldProject);
            var oldVersion = Run(oldProject, Target);
            Assert.Equal(1, oldVersion.Code);
            Assert.Contains("must be upgraded", oldVersion.Output);
            Assert.Contains("Openness requires you to update the project", oldVersion.Errors);

            // Target already exists from the .ap12 run, because Export creates it before opening.
            // The final check therefore asserts that this run added nothing to it.
            File.Delete(CustomerIDFile);
            var noCustomerID = Run(Project, Target);
            Assert.Equal(1, noCustomerID.Code);
            Assert.Contains("Cannot find SiemensTIAOpennessCustomerID.xml", noCustomerID.Errors);
            Assert.Empty(Directory.GetFileSystemEntries(Target));
        }
    }
}
