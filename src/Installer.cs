using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Cynono.KannadaWordAddin.Setup
{
    /// <summary>
    /// Installs and removes the add-in. Install works for the current user, in
    /// user-writable locations only, and registers everything under HKCU.
    /// </summary>
    static class Installer
    {
        private const string Clsid = "{6E993E8A-63EF-4C9F-A9FC-37E5F31C99B4}";
        private const string ProgId = "Cynono.KannadaWordAddin";
        private const string ClassName = "Cynono.KannadaWordAddin.Connect";
        /// <summary>
        /// The Version here must match the versioned InprocServer32 subkey written in RegisterCom,
        /// and Class must match ClassName.
        /// </summary>
        private const string AssemblyName = "Cynono.KannadaWordAddin, Version=1.2.0.0, Culture=neutral, PublicKeyToken=null";
        private const string DllName = "Cynono.KannadaWordAddin.dll";
        private const string FontFile = "NUDI01.TTF";
        private const string FontValue = "Nudi Akshar-01 (TrueType)";
        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cynono", "KannadaWordAddin");

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int AddFontResourceEx(string name, uint fl, IntPtr res);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern bool RemoveFontResourceEx(string name, uint fl, IntPtr res);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);

        public static void Install()
        {
            Directory.CreateDirectory(Dir);
            string dll = Path.Combine(Dir, DllName);
            string font = Path.Combine(Dir, FontFile);
            // Extract always rewrites the DLL, so a reinstall replaces it. It runs before any
            // registry change, so if the file is locked (for instance while Word has it loaded),
            // Install throws and nothing is registered.
            Extract(DllName, dll);

            // Writing the full registration twice covers an installation where the
            // 32-bit and 64-bit Office pieces differ, which some PCs have.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                RegisterCom(view, dll);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\Word\Addins\" + ProgId))
            {
                key.SetValue("FriendlyName", "Cynono Kannada Converter");
                key.SetValue("Description", "Offline Nudi / Baraha and Unicode conversion for Kannada text");
                // 3 makes Word load the add-in at every start.
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                key.SetValue("CommandLineSafe", 0, RegistryValueKind.DWord);
            }
            // Office 2013 and later switches an add-in off when it times out or crashes at
            // start-up, and keeps it off after that. Listing the ProgId here tells Office
            // that the user asked for this add-in, so it must always load it.
            foreach (string version in new[] { "15.0", "16.0" })
            {
                // Both versions are written even when that Office version is absent; CreateSubKey
                // creates the key.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\" + version + @"\Word\Resiliency\DoNotDisableAddinList"))
                {
                    key.SetValue(ProgId, 1, RegistryValueKind.DWord);
                }
            }
            ClearDisabledMarks();
            // An existing font file is kept as it is; it may already be loaded as a font resource
            // from an earlier run.
            if (!File.Exists(font))
            {
                Extract(FontFile, font);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
            {
                // A per-user entry is written only when none exists and the machine does not
                // already list the font, so an existing registration is never overwritten.
                if (key.GetValue(FontValue) == null && !SystemFontInstalled())
                {
                    key.SetValue(FontValue, font);
                }
            }
            try
            {
                // Loads the font into the running session so it can be used without signing out.
                // The return value is not checked.
                AddFontResourceEx(font, 0, IntPtr.Zero);
                Broadcast();
            }
            catch
            {
                // The font resource will be found again when the machine restarts.
            }
        }

        // Office decides whether an add-in is switched off from the list it records under
        // HKCU\Software\Microsoft\Office\<version>\Word\Resiliency, in DisabledItems and
        // CrashingAddinList, and once it is there the add-in is skipped on every start.
        // Registering is not enough on its own: a machine that had already recorded the
        // ProgId here keeps refusing to load it. The key is owned by Word and holds other
        // add-ins too, so only the values that mention this add-in are removed.
        private static void ClearDisabledMarks()
        {
            foreach (string version in new[] { "15.0", "16.0" })
            {
                foreach (string branch in new[] { "DisabledItems", "CrashingAddinList" })
                {
                    // Each version and branch is tried on its own, so a failure on one list does
                    // not stop the others.
                    try
                    {
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + version + @"\Word\Resiliency\" + branch, true))
                        {
                            if (key == null) continue;
                            foreach (string valueName in key.GetValueNames())
                            {
                                object value = key.GetValue(valueName);
                                // Binary values are read as UTF-16 text so the name can be found
                                // inside them. Other kinds go through Convert.ToString.
                                string text = value is byte[] ? Encoding.Unicode.GetString((byte[])value) : Convert.ToString(value);
                                // Any value whose name or data contains cynono, in any case, is
                                // deleted.
                                if ((text ?? "").IndexOf("cynono", StringComparison.OrdinalIgnoreCase) >= 0
                                    || valueName.IndexOf("cynono", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    key.DeleteValue(valueName, false);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// True when a COM server is already registered under HKEY_LOCAL_MACHINE, which
        /// happens when this add-in was installed by an earlier run as administrator.
        /// </summary>
        public static bool HasMachineEntries()
        {
            // Both views are checked and the first hit returns true. A key that cannot be opened
            // counts as absent.
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey key = root.OpenSubKey(@"Software\Classes\CLSID\" + Clsid))
                    {
                        if (key != null) return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>Deletes everything this add-in put under HKEY_LOCAL_MACHINE.</summary>
        public static void RemoveMachineEntries()
        {
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    // With false, a key that is already missing is not an error. Other failures in
                    // these three deletes reach the caller. Only the Addins delete below is
                    // swallowed.
                    root.DeleteSubKeyTree(@"Software\Classes\CLSID\" + Clsid, false);
                    root.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);
                    root.DeleteSubKeyTree(@"Software\Classes\Record\" + Clsid, false);
                    try
                    {
                        root.DeleteSubKeyTree(@"Software\Microsoft\Office\Word\Addins\" + ProgId, false);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Registers the COM server where every user of the machine can see it, by
        /// running this setup elevated with /registermachine.
        /// </summary>
        public static bool RegisterMachineElevated()
        {
            try
            {
                // Starts this same executable again. The runas verb needs UseShellExecute, and a
                // refused elevation throws, which ends up as false.
                ProcessStartInfo info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "/registermachine");
                info.Verb = "runas";
                info.UseShellExecute = true;
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Registers, or removes, the COM server in HKEY_LOCAL_MACHINE from inside an
        /// elevated process, with the RegAsm of each installed framework 4.
        /// Returns 0 when at least one RegAsm succeeded, otherwise 1.
        /// </summary>
        public static int RegisterMachine(bool unregister)
        {
            string dll = Path.Combine(Dir, DllName);
            // Stale HKLM keys are removed before registering so RegAsm writes onto a clean tree.
            // After unregistering they are removed again to catch whatever RegAsm left.
            if (!unregister) RemoveMachineEntries();
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            int failures = 0;
            int attempts = 0;
            // The 32-bit and 64-bit RegAsm each write to their own registry view, so running both
            // covers 32-bit and 64-bit Office.
            foreach (string relative in new[] { @"Microsoft.NET\Framework\v4.0.30319\RegAsm.exe", @"Microsoft.NET\Framework64\v4.0.30319\RegAsm.exe" })
            {
                string regasm = Path.Combine(windows, relative);
                // A missing RegAsm, such as Framework64 on 32-bit Windows, is skipped and not
                // counted as an attempt.
                if (!File.Exists(regasm)) continue;
                attempts++;
                // RegAsm writes failures gathered from the whole process tree to the
                // console even when it returns 0. Those are not failures of this
                // registration, so its output is ignored and only its exit code is trusted.
                ProcessStartInfo info = new ProcessStartInfo(regasm,
                    "\"" + dll + "\" /nologo /silent " + (unregister ? "/unregister" : "/codebase"));
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                using (Process process = Process.Start(info))
                {
                    // Waits at most 60 seconds per RegAsm; one still running then is stopped and
                    // counted as a failure.
                    if (!process.WaitForExit(60000))
                    {
                        process.Kill();
                        failures++;
                    }
                    else if (process.ExitCode != 0) failures++;
                }
            }
            if (unregister) RemoveMachineEntries();
            // Success needs at least one RegAsm found and fewer failures than attempts. With two
            // RegAsm and one failure the result is 0; with none found it is 1.
            return attempts > 0 && failures < attempts ? 0 : 1;
        }

        /// <summary>
        /// Removes the HKEY_LOCAL_MACHINE registration, elevating because that hive
        /// needs administrator rights.
        /// Returns false when the machine still holds the registration afterwards, for
        /// instance because the elevation was refused, so the uninstaller can tell the
        /// user the truth.
        /// </summary>
        public static bool RemoveMachineEntriesElevated()
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "/cleanmachine");
                info.Verb = "runas";
                info.UseShellExecute = true;
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit();
                    // A zero exit code is not enough on its own: the HKLM keys are read again
                    // here, which needs no elevation, and any leftover makes the result false.
                    return process.ExitCode == 0 && !HasMachineEntries();
                }
            }
            catch { return false; }
        }

        /// <summary>Everything that decides whether this add-in loads, as plain text, for doctor.cmd.</summary>
        public static string Check()
        {
            StringBuilder report = new StringBuilder();
            Action<string> AddLine = delegate(string line) { report.AppendLine(line); };
            AddLine("Cynono Kannada Word Add-in check, setup " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion + ", " + DateTime.Now);
            AddLine("Windows " + Environment.OSVersion.Version + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit") + ", this check runs " + (IntPtr.Size * 8) + "-bit, .NET " + Environment.Version);
            try
            {
                // The 64-bit view is opened explicitly so the Click-to-Run key is found even when
                // this check runs as 32-bit. On 32-bit Windows this view is the only one.
                using (RegistryKey keyClicktoRun = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
                {
                    AddLine("Office Click-to-Run platform: " + (keyClicktoRun != null ? keyClicktoRun.GetValue("Platform") + ", version " + keyClicktoRun.GetValue("VersionToReport") : "(not Click-to-Run)"));
                }
            }
            catch (Exception e) { AddLine("Office platform: " + e.Message); }
            string dll = Path.Combine(Dir, DllName);
            AddLine("DLL: " + dll + (File.Exists(dll) ? "  (present, " + FileVersionInfo.GetVersionInfo(dll).FileVersion + ")" : "  (MISSING)"));
            // Each view has its own try, so an error in one still lets the other be reported.
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    using (RegistryKey key = root.OpenSubKey(@"Software\Classes\CLSID\" + Clsid + @"\InprocServer32"))
                    {
                        AddLine("HKCU CLSID (" + view + "): " + (key != null ? key.GetValue("") + " | " + key.GetValue("Assembly") + " | " + key.GetValue("CodeBase") : "missing"));
                    }
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey key = root.OpenSubKey(@"Software\Classes\CLSID\" + Clsid + @"\InprocServer32"))
                    {
                        AddLine("HKLM CLSID (" + view + "): " + (key != null ? key.GetValue("") + " | " + key.GetValue("Assembly") + " | " + key.GetValue("CodeBase") : "none"));
                    }
                }
                catch (Exception e) { AddLine("registry " + view + ": " + e.Message); }
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ProgId + @"\CLSID"))
            {
                AddLine("ProgId -> " + (key != null ? key.GetValue("") : "missing"));
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Word\Addins\" + ProgId))
            {
                AddLine("Word Addins key: " + (key != null ? "LoadBehavior=" + key.GetValue("LoadBehavior") : "missing"));
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Office\Word\Addins\" + ProgId))
            {
                if (key != null) AddLine("HKLM Word Addins key exists: LoadBehavior=" + key.GetValue("LoadBehavior"));
            }
            foreach (string branch in new[] { "DisabledItems", "CrashingAddinList" })
            {
                // Only the 16.0 lists are reported here.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Word\Resiliency\" + branch))
                {
                    if (key == null) continue;
                    foreach (string valueName in key.GetValueNames())
                    {
                        object value = key.GetValue(valueName);
                        string text = value is byte[] ? Encoding.Unicode.GetString((byte[])value) : Convert.ToString(value);
                        if (text.IndexOf("cynono", StringComparison.OrdinalIgnoreCase) >= 0 || valueName.IndexOf("cynono", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            AddLine("Word has it in Resiliency\\" + branch + " (" + valueName + ")");
                        }
                    }
                }
            }
            try
            {
                // With throwOnError set, an unknown ProgId throws and is reported as LOADING
                // FAILED. Creating the object goes through the same registration Word uses, in
                // this process's bitness.
                Type type = Type.GetTypeFromProgID(ProgId, true);
                object instance = Activator.CreateInstance(type);
                AddLine("Created through COM: " + instance.GetType().FullName + " from " + instance.GetType().Assembly.Location);
                IntPtr unknown = Marshal.GetIUnknownForObject(instance);
                foreach (string[] probe in new[] {
                    new[] { "IDTExtensibility2", "B65AD801-ABAF-11D0-BB8B-00A0C90F2744" },
                    new[] { "IRibbonExtensibility", "000C0396-0000-0000-C000-000000000046" },
                    new[] { "IDispatch", "00020400-0000-0000-C000-000000000046" }
                })
                {
                    Guid iid = new Guid(probe[1]);
                    IntPtr ignored;
                    // 0 means the interface is supported. Each success adds a reference, which is
                    // released right after.
                    int hr = Marshal.QueryInterface(unknown, ref iid, out ignored);
                    AddLine("  " + probe[0] + ": " + (hr == 0 ? "OK" : "FAILED 0x" + hr.ToString("X8")));
                    if (hr == 0) Marshal.Release(ignored);
                }
                // Releases the reference taken by GetIUnknownForObject.
                Marshal.Release(unknown);
                // The exact question Word asks before it draws the Cynono tab.
                string ribbonXml = (string)instance.GetType().GetMethod("GetCustomUI").Invoke(instance, new object[] { "Microsoft.Word.Document" });
                System.Xml.XmlDocument ignoredXml = new System.Xml.XmlDocument();
                ignoredXml.LoadXml(ribbonXml);
                AddLine("  ribbon XML: OK (" + ribbonXml.Length + " chars)");
                try
                {
                    Type engine = instance.GetType().Assembly.GetType("Cynono.Kannada.Engine");
                    // Exceptions from a reflected call arrive wrapped, so the handler below walks
                    // to the innermost one.
                    object result = engine.GetMethod("ToAscii").Invoke(null, new object[] { "ಶ್ರೀ", null });
                    AddLine("  engine: OK (" + result.GetType().GetField("Text").GetValue(result) + ")");
                }
                catch (Exception e)
                {
                    Exception inner = e;
                    while (inner.InnerException != null) inner = inner.InnerException;
                    AddLine("  ENGINE FAILED: " + inner.GetType().FullName + ": " + inner.Message);
                    AddLine(inner.StackTrace);
                }
            }
            catch (Exception e)
            {
                AddLine("LOADING FAILED: " + e.GetType().Name + ": " + e.Message + (e.InnerException == null ? "" : " / " + e.InnerException.Message));
            }
            string log = Path.Combine(Dir, "addin.log");
            AddLine("");
            AddLine("addin.log (what happened inside Word):");
            try
            {
                if (File.Exists(log))
                {
                    string[] lines = File.ReadAllLines(log);
                    // Keeps the last 25 lines. A 40-line log skips 15, and a 10-line log skips 0.
                    foreach (string line in System.Linq.Enumerable.Skip(lines, Math.Max(0, lines.Length - 25)))
                        AddLine("  " + line);
                }
                else AddLine("  (no log yet: Word has not created the add-in)");
            }
            catch (Exception e) { AddLine("  " + e.Message); }
            return report.ToString();
        }

        /// <summary>
        /// Removes everything. Each run removes the registration of both architectures,
        /// so a PC that carried an earlier attempt is cleaned by a later one.
        /// </summary>
        public static void Uninstall()
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                {
                    root.DeleteSubKeyTree(@"Software\Classes\CLSID\" + Clsid, false);
                    root.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);
                }
            }
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\Word\Addins\" + ProgId, false);
            foreach (string version in new[] { "15.0", "16.0" })
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + version + @"\Word\Resiliency\DoNotDisableAddinList", true))
                {
                    if (key != null) key.DeleteValue(ProgId, false);
                }
            }
            string font = Path.Combine(Dir, FontFile);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts", true))
            {
                // The entry is removed only when it points at this install's font file. A
                // registration that points elsewhere is left alone.
                if (key != null && string.Equals(key.GetValue(FontValue) as string, font, StringComparison.OrdinalIgnoreCase))
                {
                    key.DeleteValue(FontValue, false);
                }
            }
            try
            {
                // The font resource is released before the directory is deleted, because a loaded
                // font file may be held open.
                RemoveFontResourceEx(font, 0, IntPtr.Zero);
                Broadcast();
            }
            catch { }
            try
            {
                // Failures are ignored, so files that are in use stay behind while the registry is
                // already clean.
                if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            }
            catch { }
        }

        private static void RegisterCom(RegistryView view, string dll)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
            {
                // The old CLSID tree is deleted first so that values and version subkeys from an
                // earlier registration cannot linger next to the new ones.
                root.DeleteSubKeyTree(@"Software\Classes\CLSID\" + Clsid, false);
                using (RegistryKey key = root.CreateSubKey(@"Software\Classes\CLSID\" + Clsid))
                {
                    key.SetValue("", "Cynono Kannada Word Add-in");
                    using (RegistryKey progId = key.CreateSubKey("ProgId"))
                    {
                        progId.SetValue("", ProgId);
                    }
                    using (RegistryKey server = key.CreateSubKey("InprocServer32"))
                    {
                        // Only the unversioned key gets the server DLL and ThreadingModel. The
                        // versioned key only identifies the assembly.
                        WriteCom(server, dll, true);
                    }
                    // Without a complete win32 assembly declaration .NET 4 cannot decide which
                    // runtime version to load, and for a COM object it stops the whole process:
                    // Word shows a generic COM error and no message box. v2 only reads the
                    // unversioned key above, so it is not affected.
                    using (RegistryKey server = key.CreateSubKey(@"InprocServer32\1.2.0.0"))
                    {
                        WriteCom(server, dll, false);
                    }
                    using (key.CreateSubKey(@"Implemented Categories\{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}"))
                    {
                        // Required for a shared add-in. The subkey alone is the declaration.
                    }
                }
                using (RegistryKey key = root.CreateSubKey(@"Software\Classes\" + ProgId))
                {
                    key.SetValue("", "Cynono Kannada Word Add-in");
                    using (RegistryKey link = key.CreateSubKey("CLSID"))
                    {
                        link.SetValue("", Clsid);
                    }
                }
            }
        }

        private static void WriteCom(RegistryKey key, string dll, bool server)
        {
            if (server)
            {
                key.SetValue("", "mscoree.dll");
                key.SetValue("ThreadingModel", "Both");
            }
            key.SetValue("Class", ClassName);
            key.SetValue("Assembly", AssemblyName);
            key.SetValue("RuntimeVersion", "v4.0.30319");
            key.SetValue("CodeBase", new Uri(dll).AbsoluteUri);
        }

        /// <summary>
        /// Looks for the same value name in the machine-wide font list.
        /// </summary>
        private static bool SystemFontInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
            {
                return key != null && key.GetValue(FontValue) != null;
            }
        }

        private static void Broadcast()
        {
            IntPtr result;
            // Waits at most 1000 ms per window, so a window that does not answer cannot stall
            // install or uninstall.
            SendMessageTimeout(new IntPtr(0xFFFF), 0x001D, IntPtr.Zero, null, 0x0002, 1000, out result);
        }

        private static void Extract(string resource, string path)
        {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                // A null stream means the resource is not embedded under this name.
                if (input == null) throw new InvalidOperationException("The installer is missing " + resource + ". Download it again.");
                using (FileStream output = File.Create(path))
                {
                    input.CopyTo(output);
                }
            }
        }
    }
}
