/*
 * Tests the registration program end to end: each test starts RegFileAssociation.exe under mono
 * with HOME set to a fresh temp folder, then reads HKEY_CLASSES_ROOT from this process to check
 * the "AlviRo" ProgID, its open command and icon, the ".xap" default and the "alviro.xap" command.
 * FileAssociation.CheckFileAssociation runs in a separate AppDomain based in the program's folder.
 * Both tests share the registry that the static constructor points at, so test parallelization is
 * off and the second test deletes "AlviRo" first.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using RegFileAssociation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlviRo.Tests
{
    public class RegFileAssociationTests
    {
        /// <summary>
        /// Dir ends in a separator so expected paths can be built by plain concatenation, as in Dir
        /// + "AlviRo.exe".
        /// </summary>
        static readonly string Dir = Path.GetDirectoryName(typeof(FileAssociation).Assembly.Location) + Path.DirectorySeparatorChar;
        /// <summary>
        /// Static field initializers run before the static constructor body, so Home already exists
        /// when MONO_REGISTRY_PATH is built from it.
        /// </summary>
        static readonly string Home = TempDir();

        // Mono reads MONO_REGISTRY_PATH when the registry is first used, so this runs before any key is opened.
        static RegFileAssociationTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Home, "registry"));
        }

        internal static string TempDir()
        {
            // A GUID name gives each call its own folder; nothing here deletes it afterwards.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        static void RunProgram()
        {
            // The exe path is quoted so a folder with spaces stays one argument; UseShellExecute
            // must be false for EnvironmentVariables to apply.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "RegFileAssociation.exe") + "\"") { UseShellExecute = false };
            // The child inherits this process's environment, MONO_REGISTRY_PATH included, with
            // only HOME replaced.
            start.EnvironmentVariables["HOME"] = Home;
            using (Process program = Process.Start(start))
            {
                program.WaitForExit();
                // A nonzero exit code fails the test before any registry value is read.
                Assert.Equal(0, program.ExitCode);
            }
        }

        static object Read(string key)
        {
            // GetValue(null) reads the key's default value; OpenSubKey gives null for an absent
            // key, so the next line then throws instead of returning.
            using (RegistryKey open = Registry.ClassesRoot.OpenSubKey(key))
            {
                return open.GetValue(null);
            }
        }

        // Runs the check where the program runs: in a domain based in its folder, with its own view of the registry.
        static bool CheckInProgramFolder()
        {
            AppDomain domain = AppDomain.CreateDomain("check", null, new AppDomainSetup { ApplicationBase = Dir });
            try
            {
                // The callback cannot return a value, so the result travels back through the
                // domain's "result" data slot.
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("result", FileAssociation.CheckFileAssociation()));
                return (bool)domain.GetData("result");
            }
            finally
            {
                // Unloading in finally releases the domain even when the check throws.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void StartWritesTheAssociation()
        {
            RunProgram();
            // Expected form is the quoted exe path followed by a quoted %1.
            Assert.Equal("\"" + Dir + "AlviRo.exe\" \"%1\"", Read(@"AlviRo\shell\open\command"));
            Assert.Equal(Dir + "Icons\\xapIcon.ico", Read(@"AlviRo\DefaultIcon"));
            Assert.Equal("alviro.xap", Read(".xap"));
            // The user's choice names the ProgID that the program registered.
            Assert.Contains(">alviro.xap<", File.ReadAllText(Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/explorer/fileexts/.xap/userchoice/values.xml")));
            // Both ProgIDs must carry the identical open command.
            Assert.Equal(Read(@"AlviRo\shell\open\command"), Read(@"alviro.xap\shell\open\command"));
        }

        [Fact]
        public void CheckFileAssociationIsTrueOnlyAfterTheProgramRan()
        {
            // The false argument means an already absent key raises no exception; this clears what
            // the other test or an earlier run left.
            Registry.ClassesRoot.DeleteSubKeyTree("AlviRo", false);
            Assert.False(CheckInProgramFolder());
            // The check only reads: it leaves no empty key behind.
            Assert.Null(Registry.ClassesRoot.OpenSubKey("AlviRo"));
            // Once the program has written the keys, the same check must report true.
            RunProgram();
            Assert.True(CheckInProgramFolder());
        }
    }
}
