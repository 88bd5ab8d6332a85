/*
 * Opens the tool's UI from the host's ribbon, either docked in a custom task pane or in a
 * standalone MainForm window. OnConnection stores the host application object, and
 * CTPFactoryAvailable stores the pane factory the host hands over. Each ribbon callback first
 * shows an existing pane, then tries to build one through the factory, and only then falls back to
 * the window. The pane's content control is constructed without arguments, so it reads the host
 * object from the static SharedApplication, which TryCreateTaskPane sets before creating the pane
 * and OnDisconnection clears. Log appends timestamped entries to a file and swallows its own
 * failures.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Localization;
using App;

namespace Fenlenix.OfficeNative
{
    /// <summary>
    /// The fixed ProgId and Guid identify this class to COM, so any registration that names them
    /// stops matching if either value changes.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    [ProgId("Fenlenix.OfficeAddin")]
    [Guid("E67566B4-AC56-4D67-B32D-52D64B8F9A51")]
    public sealed class FenlenixOfficeAddin : IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer
    {
        /// <summary>
        /// The host object is kept untyped and reached late-bound through reflection; it is null
        /// before OnConnection and after OnDisconnection.
        /// </summary>
        private object application;
        /// <summary>
        /// The user can close and dispose the window at any time, so every reuse checks IsDisposed
        /// as well as null.
        /// </summary>
        private MainForm mainForm;
        /// <summary>
        /// Stays null until the host calls CTPFactoryAvailable; while null, OpenFenlenix goes
        /// straight to the standalone window.
        /// </summary>
        private ICTPFactory taskPaneFactory;
        /// <summary>
        /// Cleared whenever a call on the pane throws, so the next open request goes down the
        /// creation path again.
        /// </summary>
        private CustomTaskPane taskPane;

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            this.application = application;
            // Writes the executing assembly's version to the log on every connection.
            Log(StringDecoder.FQ() + Assembly.GetExecutingAssembly().GetName().Version, null);
        }

        /// <summary>
        /// Teardown runs in order: delete the pane, close the window, then clear the shared host
        /// object so a control built later cannot pick up a stale one.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            if (taskPane != null)
            {
                // Errors from Delete are ignored so the rest of the teardown still runs.
                try { taskPane.Delete(); } catch { }
            }

            taskPane = null;
            if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.Close();
            }

            mainForm = null;
            application = null;
            FenlenixTaskPaneControl.SharedApplication = null;
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        /// <summary>
        /// Only stores the factory; panes are created lazily on the first ribbon click.
        /// </summary>
        public void CTPFactoryAvailable(ICTPFactory ctpFactory)
        {
            taskPaneFactory = ctpFactory;
        }

        /// <summary>
        /// ribbonId is ignored, so every ribbon the host asks for gets the same markup.
        /// </summary>
        public string GetCustomUI(string ribbonId)
        {
            return StringDecoder.Fq();
        }

        /// <summary>
        /// Tries three ways in turn. If showing the existing pane throws, the error is logged and
        /// the pane is dropped. The factory then builds a new pane, and if that fails too, the
        /// standalone window opens.
        /// </summary>
        public void OpenFenlenix(IRibbonControl control)
        {
            if (taskPane != null)
            {
                try { taskPane.Visible = true; }
                catch (Exception ex)
                {
                    Log(StringDecoder.FR(), ex);
                    // Nulling here makes the check below fall through to creating a new pane.
                    taskPane = null;
                }
                if (taskPane != null)
                {
                    return;
                }
            }

            if (taskPaneFactory != null)
            {
                if (TryCreateTaskPane())
                {
                    return;
                }
            }

            ShowStandaloneWindow();
        }

        public void OpenLaw(IRibbonControl control)
        {
            if (taskPane != null)
            {
                // When a pane exists it always wins, even if it has no usable content; the view
                // switch is done before the pane is shown. A pane that throws when shown is
                // dropped, as in OpenFenlenix, and a new pane or window is opened below.
                FenlenixTaskPaneControl content = taskPane.ContentControl as FenlenixTaskPaneControl;
                if (content != null)
                {
                    content.ActivateLaw();
                }

                try { taskPane.Visible = true; return; }
                catch (Exception ex)
                {
                    Log(StringDecoder.FR(), ex);
                    taskPane = null;
                }
            }

            // Without a pane, an already open standalone window is reused and brought forward
            // instead of going through OpenFenlenix again.
            if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.ShowLawTab();
                if (!mainForm.Visible)
                {
                    mainForm.Show();
                }

                if (mainForm.WindowState == FormWindowState.Minimized)
                {
                    mainForm.WindowState = FormWindowState.Normal;
                }

                mainForm.Activate();
                return;
            }

            // First opening: after OpenFenlenix the view is switched in the pane if one was created,
            // else in the new standalone window, as for an already open one.
            OpenFenlenix(control);
            if (taskPane != null)
            {
                FenlenixTaskPaneControl content = taskPane.ContentControl as FenlenixTaskPaneControl;
                if (content != null)
                {
                    content.ActivateLaw();
                }
            }
            else if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.ShowLawTab();
            }
        }

        /// <summary>
        /// Same flow as OpenLaw, switching to the substance view instead.
        /// </summary>
        public void OpenSubstance(IRibbonControl control)
        {
            if (taskPane != null)
            {
                FenlenixTaskPaneControl content = taskPane.ContentControl as FenlenixTaskPaneControl;
                if (content != null)
                {
                    content.ActivateSubstance();
                }

                try { taskPane.Visible = true; return; }
                catch (Exception ex)
                {
                    Log(StringDecoder.FR(), ex);
                    taskPane = null;
                }
            }

            if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.ShowSubstanceTab();
                if (!mainForm.Visible)
                {
                    mainForm.Show();
                }

                if (mainForm.WindowState == FormWindowState.Minimized)
                {
                    mainForm.WindowState = FormWindowState.Normal;
                }

                mainForm.Activate();
                return;
            }

            OpenFenlenix(control);
            if (taskPane != null)
            {
                FenlenixTaskPaneControl content = taskPane.ContentControl as FenlenixTaskPaneControl;
                if (content != null)
                {
                    content.ActivateSubstance();
                }
            }
            else if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.ShowSubstanceTab();
            }
        }

        /// <summary>
        /// Same flow as OpenLaw, switching to the hazard view instead.
        /// </summary>
        public void OpenHazard(IRibbonControl control)
        {
            if (taskPane != null)
            {
                FenlenixTaskPaneControl content = taskPane.ContentControl as FenlenixTaskPaneControl;
                if (content != null)
                {
                    content.ActivateHazard();
                }

                try { taskPane.Visible = true; return; }
                catch (Exception ex)
                {
                    Log(StringDecoder.FR(), ex);
                    taskPane = null;
                }
            }

            if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.ShowHazardTab();
                if (!mainForm.Visible)
                {
                    mainForm.Show();
                }

                if (mainForm.WindowState == FormWindowState.Minimized)
                {
                    mainForm.WindowState = FormWindowState.Normal;
                }

                mainForm.Activate();
                return;
            }

            OpenFenlenix(control);
            if (taskPane != null)
            {
                FenlenixTaskPaneControl content = taskPane.ContentControl as FenlenixTaskPaneControl;
                if (content != null)
                {
                    content.ActivateHazard();
                }
            }
            else if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.ShowHazardTab();
            }
        }

        /// <summary>
        /// Returns true only when a pane was created, filled with a FenlenixTaskPaneControl and
        /// shown. On any failure it returns false with taskPane null, and the caller then opens the
        /// window.
        /// </summary>
        private bool TryCreateTaskPane()
        {
            try
            {
                // Must be set before CreateCTP, because the content control's parameterless
                // constructor reads it while the pane is being built.
                FenlenixTaskPaneControl.SharedApplication = application;
                // Type.Missing is passed when the window lookup fails or yields null, so CreateCTP
                // falls back to its default window.
                object activeWindow = Type.Missing;
                try
                {
                    activeWindow = application.GetType().InvokeMember(
                        StringDecoder.Fr(),
                        BindingFlags.GetProperty,
                        null,
                        application,
                        null) ?? Type.Missing;
                }
                catch (Exception ex)
                {
                    Log(StringDecoder.FS(), ex);
                }

                taskPane = taskPaneFactory.CreateCTP(
                    StringDecoder.Fs(),
                    StringDecoder.FT(),
                    activeWindow);

                // A null pane or foreign content is thrown into the catch below, so a half-built
                // pane is deleted rather than kept.
                if (taskPane == null)
                {
                    throw new InvalidOperationException(StringDecoder.Ft());
                }

                FenlenixTaskPaneControl content = taskPane.ContentControl as FenlenixTaskPaneControl;
                if (content == null)
                {
                    throw new InvalidOperationException(StringDecoder.FU());
                }
                // Does nothing if the constructor already built the form. It covers the case where
                // SharedApplication was still null at construction.
                content.Initialize(application);
                taskPane.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
                taskPane.Width = 900;
                taskPane.Visible = true;
                return true;
            }
            catch (Exception ex)
            {
                Log(StringDecoder.Fu(), ex);
                try
                {
                    if (taskPane != null)
                    {
                        // A failure while deleting is ignored; the pane reference is dropped
                        // either way.
                        taskPane.Delete();
                    }
                }
                catch
                {
                }

                taskPane = null;
                return false;
            }
        }

        /// <summary>
        /// Reuses the window unless it is missing or disposed, then shows it, restores it if
        /// minimized and brings it forward. Any failure is logged and reported to the user in a
        /// message box.
        /// </summary>
        private void ShowStandaloneWindow()
        {
            try
            {
                if (mainForm == null || mainForm.IsDisposed)
                {
                    mainForm = new MainForm(application);
                }

                if (!mainForm.Visible)
                {
                    mainForm.Show();
                }
                if (mainForm.WindowState == FormWindowState.Minimized)
                {
                    mainForm.WindowState = FormWindowState.Normal;
                }

                mainForm.Activate();
            }
            catch (Exception ex)
            {
                Log(StringDecoder.FV(), ex);
                MessageBox.Show(
                    StringDecoder.Fv(),
                    StringDecoder.FT(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Appends to a file in a subfolder of local application data, creating the folder on
        /// demand. Each entry is the timestamp, a separator, the text, a separator, then the
        /// exception text or nothing. The entry ends with a newline.
        /// </summary>
        private static void Log(string text, Exception ex)
        {
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    StringDecoder.ec());
                Directory.CreateDirectory(folder);
                string contents = DateTime.Now.ToString(StringDecoder.FW()) + StringDecoder.Fw() + text + StringDecoder.Fw() + (ex == null ? string.Empty : ex.ToString()) + Environment.NewLine;
                File.AppendAllText(Path.Combine(folder, StringDecoder.FX()), contents);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Task pane content that hosts a MainForm as a child control in compact mode, filling the
    /// whole pane.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    [ProgId("Fenlenix.OfficeTaskPaneControl")]
    [Guid("B6D0FE75-913D-4FA1-9B8C-EF239F27A2E5")]
    public sealed class FenlenixTaskPaneControl : UserControl
    {
        /// <summary>
        /// Static because the control is constructed without arguments; shared by every instance
        /// and cleared on disconnection.
        /// </summary>
        internal static object SharedApplication;
        private MainForm mainForm;

        public FenlenixTaskPaneControl()
        {
            this.Dock = DockStyle.Fill;
            // If SharedApplication is null here, the control stays empty until Initialize is
            // called with a host object.
            Initialize(SharedApplication);
        }

        /// <summary>
        /// Builds the embedded form once. Later calls, or calls with a null application, return
        /// early, so repeated calls are harmless.
        /// </summary>
        public void Initialize(object application)
        {
            if (mainForm != null || application == null)
            {
                return;
            }

            mainForm = new MainForm(application);
            mainForm.EnterCompactMode();
            this.Controls.Add(mainForm);
            mainForm.Show();
        }

        /// <summary>
        /// The Activate methods do nothing when no form was built, for example when the host object
        /// was null.
        /// </summary>
        internal void ActivateLaw()
        {
            if (mainForm != null)
            {
                mainForm.ShowLawTab();
            }
        }

        internal void ActivateSubstance()
        {
            if (mainForm != null)
            {
                mainForm.ShowSubstanceTab();
            }
        }

        internal void ActivateHazard()
        {
            if (mainForm != null)
            {
                mainForm.ShowHazardTab();
            }
        }
    }
}
