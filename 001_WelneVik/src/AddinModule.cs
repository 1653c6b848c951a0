/*
 * Runs the add-in inside Outlook. The constructor registers four ribbon buttons and three host
 * events. The startup handler then configures log4net from log4net.config beside the assembly,
 * loads Settings, applies the proxy, runs SolterexUtility's static constructor, may report an
 * update, starts the scheduler and starts a background inbox sync. Other classes reach Settings
 * through ADXAddinModule.CurrentInstance, so it is null until startup completes. Each activated
 * message window reconnects one shared item-events object to its item. Shutdown removes the
 * thread-exception hook and calls Scheduler.Uninitialize.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using log4net;
using log4net.Config;
using Outlook = Microsoft.Office.Interop.Outlook;
using WelneVik.GUI;
using WelneVik.Impl;

namespace WelneVik
{
    /// <summary>
    /// The add-in module that Outlook loads: settings, the inbox check scheduler, the ribbon
    /// buttons, and the item events of the active message window.
    /// </summary>
    public class AddinModule : ADXAddinModule
    {
        /// <summary>
        /// Name of the text user property that UseSolterex writes as "Yes" or "No" on the message
        /// being composed.
        /// </summary>
        public const string USE_SOLTEREX_PROP_NAME = "UseSolterex";
        public const string NOT_SMAPI_PROP_NAME = "NotSMAPI";

        private static readonly ILog Log = LogManager.GetLogger(typeof(AddinModule));
        private readonly ADXRibbonButton _mainSettingsButton;
        /// <summary>
        /// Created on the first window activation and then reused; it follows only the item of the
        /// most recently activated window.
        /// </summary>
        private OutlookItemEventsClassEx _itemEvents;

        public AddinModule()
        {
            // Only this button is kept in a field, because its visibility follows
            // DisplayInMainInspector at startup and after every settings change saved with OK.
            _mainSettingsButton = AddButton("Settings", ADXRibbons.msrOutlookExplorer, false, ShowSettings);
            AddButton("Check for new messages", ADXRibbons.msrOutlookExplorer, false, CheckForNewMessages);
            AddButton("Use Solterex", ADXRibbons.msrOutlookMailCompose, true, UseSolterex);
            AddButton("Settings", ADXRibbons.msrOutlookMailCompose, false, ShowSettings);
            AddinStartupComplete += AddinModule_AddinStartupComplete;
            AddinBeginShutdown += AddinModule_AddinBeginShutdown;
            OnInspectorActivate += AddinModule_OnInspectorActivate;
        }

        public Settings Settings { get; private set; }

        public Outlook._Application OutlookApp
        {
            get { return (Outlook._Application)HostApplication; }
        }

        private ADXRibbonButton AddButton(string caption, ADXRibbons ribbons, bool toggle, ADXRibbonOnAction_EventHandler onClick)
        {
            var button = new ADXRibbonButton { Caption = caption, Ribbons = ribbons, ToggleButton = toggle };
            button.OnClick += onClick;
            RibbonButtons.Add(button);
            return button;
        }

        private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
        {
            XmlConfigurator.Configure(new FileInfo(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "log4net.config")));
            // Catches exceptions thrown out of Windows Forms event handlers on the UI thread;
            // exceptions on the background sync threads do not reach it.
            Application.ThreadException += Application_ThreadException;
            Settings = Settings.Load();
            // Sets WebRequest.DefaultWebProxy before the update check and the sync below, so
            // requests they create with the default proxy go through it.
            Settings.AdjustProxy();
            _mainSettingsButton.Visible = Settings.DisplayInMainInspector;
            // The cleanup timer of a protected send is made by this static constructor; it must
            // run here, on Outlook's UI thread.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SolterexUtility).TypeHandle);

            int lastVersion = 0;
            string downloadURL = null;
            if (Settings.AutoUpdate && SolterexUtility.CheckForUpdates(ref lastVersion, ref downloadURL))
            {
                MessageBox.Show(SolterexUtility.GetOutlookMainWindowHandle(),
                    string.Format("A new version ({0}) of the Solterex add-in is available. You can download it from {1}", lastVersion, downloadURL),
                    "Solterex update", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            if (Settings.CheckForNewMsgsEvery)
            {
                try
                {
                    // A failure here is only logged, and startup goes on without the periodic
                    // check.
                    Scheduler.Instance.InitializeScheduler();
                }
                catch (SchedulerInitializationException ex)
                {
                    Log.Error(ex.Message, ex);
                }
            }
            if (Settings.CheckForNewMsgsOnStart)
            {
                // Null is passed where the ribbon command passes a progress dialog. A background
                // thread does not keep the Outlook process alive at exit.
                new Thread(InboxLogic.Instance.SynchronizeInbox) { IsBackground = true }.Start(null);
            }
        }

        private void AddinModule_AddinBeginShutdown(object sender, EventArgs e)
        {
            // Application.ThreadException is static, so without this the handler would stay
            // attached and keep this module reachable after unload.
            Application.ThreadException -= Application_ThreadException;
            Scheduler.Instance.Uninitialize();
        }

        private void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Log.Error("Unhandled exception in the add-in.", e.Exception);
            SupportMailer.CreateSendItem(OutlookApp, e.Exception.ToString());
        }

        private void AddinModule_OnInspectorActivate(object sender, object inspector)
        {
            if (_itemEvents == null)
                _itemEvents = new OutlookItemEventsClassEx(this);
            // The previous window's item is disconnected first, so events never come from two
            // items through this one object.
            if (_itemEvents.IsConnected)
                _itemEvents.RemoveConnection();
            _itemEvents.ConnectTo(((Outlook.Inspector)inspector).CurrentItem, true);
        }

        private void ShowSettings(object sender, object context, bool pressed)
        {
            using (var dialog = new SolterexSettingsDialog())
            {
                if (dialog.ShowDialog(SolterexUtility.GetOutlookMainWindowHandle()) == DialogResult.OK)
                {
                    Settings.Save();
                    _mainSettingsButton.Visible = Settings.DisplayInMainInspector;
                }
            }
        }

        private void CheckForNewMessages(object sender, object context, bool pressed)
        {
            var progress = new SolterexInboxProgress();
            // The worker starts in Shown, once the dialog's window exists, so the dialog can take
            // its reports. ShowDialog keeps pumping messages on the UI thread while the worker
            // runs.
            progress.Shown += (s, e) => new Thread(InboxLogic.Instance.SynchronizeInbox) { IsBackground = true }.Start(progress);
            progress.ShowDialog(SolterexUtility.GetOutlookMainWindowHandle());
        }

        private void UseSolterex(object sender, object context, bool pressed)
        {
            // The context is the compose window's inspector, and its item must be a mail item or
            // the cast throws. The property is saved at once, not at send.
            SetUserProperty((Outlook.MailItem)((Outlook.Inspector)context).CurrentItem, USE_SOLTEREX_PROP_NAME, pressed ? "Yes" : "No");
        }

        /// <summary>
        /// Finds or adds the text user property, sets its value and saves the item.
        /// </summary>
        public static void SetUserProperty(Outlook.MailItem item, string name, string value)
        {
            Outlook.UserProperties props = null;
            Outlook.UserProperty prop = null;
            try
            {
                props = item.UserProperties;
                // Find before Add reuses an existing property, so repeated toggles never add a
                // second one.
                prop = props.Find(name, Type.Missing) ?? props.Add(name, Outlook.OlUserPropertyType.olText, Type.Missing, Type.Missing);
                prop.Value = value;
                item.Save();
            }
            finally
            {
                // Released in finally even when Save throws; the item itself belongs to the caller
                // and is not released here.
                if (prop != null)
                    Marshal.ReleaseComObject(prop);
                if (props != null)
                    Marshal.ReleaseComObject(props);
            }
        }

        public void ShowErrorMessage(string message)
        {
            MessageBox.Show(SolterexUtility.GetOutlookMainWindowHandle(), message, "Solterex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
