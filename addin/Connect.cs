using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Cynono.Kannada;

namespace Cynono.KannadaWordAddin
{
    /// <summary>
    /// The COM class Word creates from the registration the setup writes. Word calls the
    /// ribbon callbacks through IDispatch, hence AutoDispatch.
    /// </summary>
    [ComVisible(true)]
    [Guid("6E993E8A-63EF-4C9F-A9FC-37E5F31C99B4")]
    [ProgId("Cynono.KannadaWordAddin")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        // The installer's folder. Installer.Check prints the tail of this log, because inside Word
        // nothing else shows what the add-in did.
        private static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cynono", "KannadaWordAddin", "addin.log");

        // Word's Application, kept from OnConnection for the ribbon button.
        private object application;

        public Connect()
        {
            Log("created");
        }

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            application = Application;
            Log("connected (" + ConnectMode + ")");
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            application = null;
            Log("disconnected (" + RemoveMode + ")");
        }

        public void OnAddInsUpdate(ref Array custom) { }

        public void OnStartupComplete(ref Array custom) { }

        public void OnBeginShutdown(ref Array custom) { }

        public string GetCustomUI(string RibbonID)
        {
            return "<customUI xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\"><ribbon><tabs>"
                + "<tab id=\"Cynono\" label=\"Cynono\"><group id=\"Kannada\" label=\"Kannada\">"
                + "<button id=\"UnicodeToNudi\" label=\"Unicode \u2192 Nudi\" size=\"large\" onAction=\"ConvertToNudi\"/>"
                + "</group></tab></tabs></ribbon></customUI>";
        }

        /// <summary>
        /// The button's onAction. Converts the Word selection to Nudi codes and sets the font that
        /// draws them. Word's objects are late bound because no interop assembly is served.
        /// </summary>
        public void ConvertToNudi(object control)
        {
            try
            {
                dynamic selection = ((dynamic)application).Selection;
                List<char> unconverted = new List<char>();
                selection.Text = Engine.ToAscii((string)selection.Text, unconverted).Text;
                selection.Font.Name = "Nudi Akshar-01";
                if (unconverted.Count > 0) Log("left unconverted: " + new string(unconverted.ToArray()));
            }
            catch (Exception e)
            {
                // The log is the only place inside Word where a failure can be seen.
                Log("conversion failed: " + e);
            }
        }

        private static void Log(string line)
        {
            try
            {
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            }
            catch
            {
                // A log that cannot be written must not stop the add-in.
            }
        }
    }
}
