// A stand-in for Word's part in loading the add-in: creates Connect, connects it, reads the
// ribbon XML and presses the button it names on the selection given as the argument.
using System;
using System.Xml;
using Cynono.KannadaWordAddin;

namespace Word
{
    static class Program
    {
        static int Main(string[] args)
        {
            Application word = new Application();
            word.Selection.Text = args.Length > 0 ? args[0] : "";
            word.Selection.Font.Name = "Calibri";
            Array custom = new object[0];
            IDTExtensibility2 addin = new Connect();
            addin.OnConnection(word, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            XmlDocument ribbon = new XmlDocument();
            ribbon.LoadXml(((IRibbonExtensibility)addin).GetCustomUI("Microsoft.Word.Document"));
            XmlNamespaceManager names = new XmlNamespaceManager(ribbon.NameTable);
            names.AddNamespace("ui", ribbon.DocumentElement.NamespaceURI);
            string onAction = ribbon.SelectSingleNode("//ui:button/@onAction", names).Value;
            // Word calls the callback by name through IDispatch, with the ribbon control.
            addin.GetType().GetMethod(onAction).Invoke(addin, new object[] { null });
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            Console.WriteLine(word.Selection.Text);
            Console.WriteLine(word.Selection.Font.Name);
            addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            return 0;
        }
    }
}
