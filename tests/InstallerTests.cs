/*
 * Runs Installer.Install, Uninstall and the machine-entry helpers against the current user's
 * registry and local application data folder, then reads the keys back to check what was written
 * and what was removed. Where behaviour only shows in a separate process, the built setup assembly
 * is started with a switch such as /check or /registermachine, and its output and exit code are
 * checked. Entries a test plants beforehand, such as a DisabledItems mark or a foreign font value,
 * are removed in finally so that later runs start from the same state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Cynono.KannadaWordAddin.Setup;
using Microsoft.Win32;
using Xunit;

// The tests share the user's registry and the add-in's folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cynono.KannadaWordAddin.Tests
{
    /// <summary>
    /// Installer as Program calls it, on this user's registry and folder. Each test removes
    /// what it wrote, so the registry and files are left as they were found.
    /// </summary>
    public class InstallerTests
    {
        private const string Clsid = "{6E993E8A-63EF-4C9F-A9FC-37E5F31C99B4}";
        private const string ProgId = "Cynono.KannadaWordAddin";
        private const string Fonts = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";
        private const string FontValue = "Nudi Akshar-01 (TrueType)";
        private const string DisabledItems = @"Software\Microsoft\Office\16.0\Word\Resiliency\DisabledItems";
        /// <summary>
        /// The same folder the add-in writes addin.log to, which is why ConnectTests uses it too.
        /// </summary>
        internal static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cynono", "KannadaWordAddin");

        /// <summary>
        /// Returns null both when the key is missing and when the value is, so asserts treat the
        /// two alike.
        /// </summary>
        private static object Value(string path, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        [Fact]
        public void InstallRegistersTheAddinForTheUser()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DisabledItems))
            {
                // The data is UTF-16 bytes. One value names this add-in's ProgId in lower case and
                // the other names a different add-in, so the asserts below show that only the
                // matching entry is cleared and that the match ignores case.
                key.SetValue("mark1", Encoding.Unicode.GetBytes("cynono.kannadawordaddin"), RegistryValueKind.Binary);
                key.SetValue("mark2", Encoding.Unicode.GetBytes("Other.Addin"), RegistryValueKind.Binary);
            }
            try
            {
                Installer.Install();

                string dll = Path.Combine(Dir, "Cynono.KannadaWordAddin.dll");
                Assert.True(File.Exists(dll));
                // The empty suffix checks the default InprocServer32 key and the other checks the
                // version subkey. Both must carry the same Class, Assembly and CodeBase.
                foreach (string server in new[] { "", @"\1.2.0.0" })
                {
                    string path = @"Software\Classes\CLSID\" + Clsid + @"\InprocServer32" + server;
                    // What COM hands to the runtime must name the add-in that the setup carries.
                    Assert.Equal(typeof(Connect).FullName, Value(path, "Class"));
                    Assert.Equal(typeof(Connect).Assembly.FullName, Value(path, "Assembly"));
                    // CodeBase is stored as a file URI, not a plain path, so the expected value is
                    // built the same way.
                    Assert.Equal(new Uri(dll).AbsoluteUri, Value(path, "CodeBase"));
                }
                Assert.Equal(Clsid, Value(@"Software\Classes\" + ProgId + @"\CLSID", ""));
                // DWORD values come back as boxed int, so the expected values are int literals; 3
                // is Office's load-at-startup setting.
                Assert.Equal(3, Value(@"Software\Microsoft\Office\Word\Addins\" + ProgId, "LoadBehavior"));
                foreach (string version in new[] { "15.0", "16.0" })
                {
                    Assert.Equal(1, Value(@"Software\Microsoft\Office\" + version + @"\Word\Resiliency\DoNotDisableAddinList", ProgId));
                }
                Assert.Equal(Path.Combine(Dir, "NUDI01.TTF"), Value(Fonts, FontValue));
                Assert.Null(Value(DisabledItems, "mark1"));
                Assert.NotNull(Value(DisabledItems, "mark2"));
            }
            finally
            {
                Installer.Uninstall();
                // Passing false means no exception if the key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(DisabledItems, false);
            }
        }

        [Fact]
        public void UninstallRemovesEverything()
        {
            Installer.Install();
            Installer.Uninstall();

            // The whole folder must go, including the copied DLL and font.
            Assert.False(Directory.Exists(Dir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + Clsid));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ProgId));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Word\Addins\" + ProgId));
            Assert.Null(Value(@"Software\Microsoft\Office\16.0\Word\Resiliency\DoNotDisableAddinList", ProgId));
            Assert.Null(Value(Fonts, FontValue));
        }

        [Fact]
        public void AFontEntryThatPointsElsewhereIsKept()
        {
            // Plants a font value pointing at another file. Install must not overwrite it and
            // Uninstall must not delete it.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Fonts))
            {
                key.SetValue(FontValue, "elsewhere.ttf");
            }
            try
            {
                Installer.Install();
                Assert.Equal("elsewhere.ttf", Value(Fonts, FontValue));
                Installer.Uninstall();
                Assert.Equal("elsewhere.ttf", Value(Fonts, FontValue));
            }
            finally
            {
                // Runs again in case an assert failed before the first Uninstall, so Uninstall
                // must tolerate a second call.
                Installer.Uninstall();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Fonts, true))
                {
                    // Passing false means no throw if the value is already gone.
                    key.DeleteValue(FontValue, false);
                }
            }
        }

        [Fact]
        public void CheckReportsTheInstallationAndTheLog()
        {
            Installer.Install();
            try
            {
                // Word creating the add-in, which writes to addin.log.
                new Connect();
                // doctor.cmd's call: the built setup with /check, in a process of its own.
                ProcessStartInfo info = new ProcessStartInfo(typeof(Installer).Assembly.Location, "/check");
                // Shell execute must be off to redirect stdout. Output is read to the end before
                // waiting so that a full pipe cannot stall the child process.
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                string report;
                using (Process process = Process.Start(info))
                {
                    report = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                }
                Assert.Contains("(present, 1.2.0.0)", report);
                // The CLSID default value names the runtime shim, followed by the registered
                // assembly's full name.
                Assert.Contains("HKCU CLSID (Registry64): mscoree.dll | " + typeof(Connect).Assembly.FullName, report);
                Assert.Contains("Word Addins key: LoadBehavior=3", report);
                // The log line must have two whitespace-free fields, a timestamp, before
                // "created"; that line is written when Connect is constructed above.
                Assert.Matches(@"addin\.log \(what happened inside Word\):\r?\n  \S+ \S+ created", report);
            }
            finally
            {
                Installer.Uninstall();
            }
        }

        [Fact]
        public void MachineEntriesAreFoundAndRemovedThroughTheSetup()
        {
            // Opens the 64-bit view explicitly so the keys are not redirected on a 64-bit system.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                root.CreateSubKey(@"Software\Classes\CLSID\" + Clsid + @"\InprocServer32").Dispose();
                root.CreateSubKey(@"Software\Classes\" + ProgId).Dispose();
            }
            Assert.True(Installer.HasMachineEntries());

            // Starts the setup with /cleanmachine. There is no RegAsm here, so its exit code is 1
            // and the result false, but it removes the keys all the same.
            Installer.RemoveMachineEntriesElevated();

            Assert.False(Installer.HasMachineEntries());
            // Read through the default view: the ProgId key must be gone there as well.
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Classes\" + ProgId));
        }

        [Fact]
        public void ARegAsmStillRunningAfterAMinuteIsStoppedAndCountedAsFailed()
        {
            // Mono has no Windows folder, so the setup looks for RegAsm under its working folder:
            // File.Exists and Mono's start read the backslashes as part of a name, and Mono then
            // runs the file that they name as folders: that one is the RegAsm.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The real nested path, which is the file Mono ends up running.
            string regasm = Path.Combine(folder, "Microsoft.NET", "Framework", "v4.0.30319", "RegAsm.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(regasm));
            // The script records its pid, which exec keeps for sleep. It then sleeps past the
            // setup's one-minute limit, so the setup has to stop it.
            File.WriteAllText(regasm, "#!/bin/sh\necho $$ > regasm.pid\nexec sleep 120\n");
            // A single file whose name contains the backslashes, so File.Exists finds a RegAsm at
            // the Windows-style path.
            string named = Path.Combine(folder, @"Microsoft.NET\Framework\v4.0.30319\RegAsm.exe");
            File.WriteAllText(named, "");
            // Both files must be executable for Mono to start them.
            Process.Start("chmod", "+x \"" + regasm + "\" \"" + named + "\"").WaitForExit();
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(typeof(Installer).Assembly.Location, "/registermachine");
                info.UseShellExecute = false;
                info.WorkingDirectory = folder;
                info.RedirectStandardError = true;
                using (Process process = Process.Start(info))
                {
                    // Empty stderr means the timeout was handled without an unhandled exception.
                    Assert.Equal("", process.StandardError.ReadToEnd());
                    process.WaitForExit();
                    // Exit code 1 reports the registration as failed.
                    Assert.Equal(1, process.ExitCode);
                }
                int pid = int.Parse(File.ReadAllText(Path.Combine(folder, "regasm.pid")));
                // GetProcessById throws ArgumentException when no process has that id, which shows
                // the sleeping script was stopped.
                Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
            }
            finally
            {
                // The recursive delete also removes regasm.pid.
                Directory.Delete(folder, true);
            }
        }
    }
}
