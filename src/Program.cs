using System;
using System.Windows.Forms;

namespace Cynono.KannadaWordAddin.Setup
{
    static class Program
    {
        private const string Title = "Cynono Kannada Converter";

        [STAThread]
        static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0].ToLowerInvariant() : "")
            {
                case "/registermachine":
                    // The elevated copy that RegisterMachineElevated starts.
                    return Installer.RegisterMachine(false);
                case "/cleanmachine":
                    // The elevated copy that RemoveMachineEntriesElevated starts. RegisterMachine
                    // removes the HKLM keys itself after RegAsm /unregister.
                    return Installer.RegisterMachine(true);
                case "/check":
                    // doctor.cmd runs this and sends the report to a file.
                    Console.Write(Installer.Check());
                    return 0;
                case "/uninstall":
                    Installer.Uninstall();
                    // An earlier run as administrator left a registration for every user, which
                    // only an elevated copy can remove.
                    bool removed = !Installer.HasMachineEntries() || Installer.RemoveMachineEntriesElevated();
                    MessageBox.Show(removed
                        ? "The Cynono Kannada Converter is removed."
                        : "The Cynono Kannada Converter is removed for you, but it is still registered for every user of this PC.",
                        Title);
                    return 0;
                default:
                    try
                    {
                        Installer.Install();
                    }
                    catch (Exception e)
                    {
                        // For instance the DLL locked by a running Word, or a missing resource.
                        MessageBox.Show(e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return 1;
                    }
                    string message = "The Cynono Kannada Converter is installed. Restart Word to use it.";
                    // An earlier run as administrator registered it for the whole PC; that
                    // registration is renewed so that it points at the DLL just installed.
                    if (Installer.HasMachineEntries() && !Installer.RegisterMachineElevated())
                    {
                        message += "\n\nIt is also registered for every user of this PC, and that registration could not be renewed.";
                    }
                    MessageBox.Show(message, Title);
                    return 0;
            }
        }
    }
}
