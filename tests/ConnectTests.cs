/*
 * Drives the add-in the way Word would: it connects the add-in to an Application object, reads the
 * ribbon XML it returns to find the button's callback name, and invokes that method by reflection.
 * The second test converts once, disconnects, and presses the button again. It then checks that
 * both the unconverted text and the failure end up in addin.log, in the installer's folder, rather
 * than escaping to the caller.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace Cynono.KannadaWordAddin.Tests
{
    /// <summary>The add-in as Word calls it, with the stand-in for Word's Application.</summary>
    public class ConnectTests
    {
        /// <summary>
        /// Binds the prefix ui to whatever namespace the ribbon's root element uses, so the XPath
        /// needs no fixed schema URI. The tab is asserted first, so a missing tab fails there. The
        /// result is the first onAction under that tab, or null if no button has one.
        /// </summary>
        private static XmlAttribute OnAction(IRibbonExtensibility addin)
        {
            XmlDocument ribbon = new XmlDocument();
            ribbon.LoadXml(addin.GetCustomUI("Microsoft.Word.Document"));
            XmlNamespaceManager names = new XmlNamespaceManager(ribbon.NameTable);
            names.AddNamespace("ui", ribbon.DocumentElement.NamespaceURI);
            Assert.NotNull(ribbon.SelectSingleNode("//ui:tab[@label='Cynono']", names));
            return (XmlAttribute)ribbon.SelectSingleNode("//ui:tab[@label='Cynono']//ui:button/@onAction", names);
        }

        [Fact]
        public void TheCynonoButtonConvertsTheSelection()
        {
            Word.Application word = new Word.Application();
            word.Selection.Text = "ಕನ್ನಡ";
            // OnConnection takes the custom array by ref, and an empty array is enough for it.
            Array custom = new object[0];
            Connect addin = new Connect();
            ((IDTExtensibility2)addin).OnConnection(word, ext_ConnectMode.ext_cm_Startup, null, ref custom);

            // Word calls the callback through IDispatch, so it must be a public method of Connect.
            typeof(Connect).GetMethod(OnAction(addin).Value).Invoke(addin, new object[] { null });

            // The selection is replaced in place by the text in the target encoding and is also
            // set in the target font.
            Assert.Equal("PÀ£ÀßqÀ", word.Selection.Text);
            Assert.Equal("Nudi Akshar-01", word.Selection.Font.Name);
        }

        [Fact]
        public void TheButtonLogsWhatItLeavesAndWhatFails()
        {
            // Remembered so that finally deletes the folder only when this test created it.
            bool existed = Directory.Exists(InstallerTests.Dir);
            Directory.CreateDirectory(InstallerTests.Dir);
            string log = Path.Combine(InstallerTests.Dir, "addin.log");
            try
            {
                Word.Application word = new Word.Application();
                // A character expected to have no mapping, so the conversion writes it to the log
                // as left unconverted.
                word.Selection.Text = "ಙ";
                Array custom = new object[0];
                Connect addin = new Connect();
                addin.OnConnection(word, ext_ConnectMode.ext_cm_Startup, null, ref custom);
                addin.ConvertToNudi(null);
                addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
                // Pressed after Word let go of it: the exception goes to the log, not to Word.
                addin.ConvertToNudi(null);

                string text = File.ReadAllText(log);
                Assert.Contains("left unconverted: ಙ", text);
                Assert.Contains("conversion failed: ", text);
            }
            finally
            {
                if (!existed) Directory.Delete(InstallerTests.Dir, true);
            }
        }
    }
}
