// Stands in for Word as the add-in's host. It opens a UTF-8 text file (path on the command line)
// as the active document and shows its text, and loads the add-in as Word does: the class whose
// ProgId is Fenlenix.OfficeAddin, created from the add-in's assembly beside this program (there is
// no COM registration on Mono). It calls the add-in's connection, ribbon and task pane entry
// points, offers the four ribbon buttons, and disconnects the add-in when it closes.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;

namespace WordHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new HostForm(args[0]));
        }
    }

    public sealed class HostForm : Form, ICTPFactory
    {
        // The add-in's ribbon XML is hidden text, so the buttons are fixed: one per callback.
        private static readonly string[] RibbonCallbacks = { "OpenFenlenix", "OpenLaw", "OpenSubstance", "OpenHazard" };
        private readonly TextBox documentBox = new TextBox { Multiline = true, ReadOnly = true, HideSelection = false, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        public HostForm(string path)
        {
            Text = Path.GetFileName(path);
            ClientSize = new Size(1200, 800);
            Application = new WordApplication(path);
            Application.Changed += delegate { ShowDocument(); };
            var ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            foreach (string callback in RibbonCallbacks)
            {
                var button = new Button { Text = callback, AutoSize = true };
                button.Click += delegate { AddIn.GetType().InvokeMember(callback, BindingFlags.InvokeMethod, null, AddIn, new object[] { new RibbonControl() }); };
                ribbon.Controls.Add(button);
            }
            Controls.Add(documentBox);
            Controls.Add(ribbon);
            ShowDocument();

            AddIn = Create(Assembly.Load("Fenlenix.OfficeNative"), "Fenlenix.OfficeAddin");
            Array custom = new object[0];
            ((IDTExtensibility2)AddIn).OnConnection(Application, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            ((IRibbonExtensibility)AddIn).GetCustomUI("Microsoft.Word.Document");
            ((ICustomTaskPaneConsumer)AddIn).CTPFactoryAvailable(this);
        }

        public WordApplication Application { get; }

        public object AddIn { get; }

        public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow)
        {
            var pane = new TaskPane(CTPTitle, (Control)Create(AddIn.GetType().Assembly, CTPAxID));
            Controls.Add(pane);
            // Docked after the ribbon, before the document takes the rest.
            Controls.SetChildIndex(pane, 1);
            return pane;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Array custom = new object[0];
            ((IDTExtensibility2)AddIn).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            base.OnFormClosed(e);
        }

        // Fails, as COM does, for a ProgId no class of the assembly carries.
        private static object Create(Assembly assembly, string progId)
        {
            Type type = assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
            if (type == null)
                throw new COMException("Class not registered: " + progId);
            return Activator.CreateInstance(type);
        }

        // Paragraph marks are shown as line breaks, one character longer each.
        private void ShowDocument()
        {
            string text = Application.KX.Text;
            Func<int, int> shown = position => position + text.Take(position).Count(c => c == '\r');
            if (documentBox.Text != text.Replace("\r", "\r\n"))
                documentBox.Text = text.Replace("\r", "\r\n");
            documentBox.Select(shown(Application.kX.kB), shown(Application.kX.kb) - shown(Application.kX.kB));
            documentBox.ScrollToCaret();
        }

        private sealed class RibbonControl : IRibbonControl
        {
        }

        private sealed class TaskPane : Panel, CustomTaskPane
        {
            private MsoCTPDockPosition dockPosition;

            internal TaskPane(string title, Control content)
            {
                Visible = false;
                ContentControl = content;
                Controls.Add(content);
                Controls.Add(new Label { Text = title, Dock = DockStyle.Top });
            }

            public object ContentControl { get; }

            // Right is the one position there is.
            public MsoCTPDockPosition DockPosition
            {
                get { return dockPosition; }
                set { dockPosition = value; Dock = DockStyle.Right; }
            }

            public void Delete()
            {
                Parent.Controls.Remove(this);
                Dispose();
            }
        }
    }
}
