// Stand-in for Add-in Express (AddinExpress.MSO): the add-in module that the host loads and
// unloads, item events connected to an Outlook item, ribbon buttons, and the cancel event args.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using OfficeStandIn;

namespace AddinExpress.MSO
{
    public class ADXCancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public delegate void ADXOlInspector_EventHandler(object sender, object inspector);

    public delegate void ADXRibbonOnAction_EventHandler(object sender, object context, bool pressed);

    /// <summary>Where a ribbon button shows: Outlook's main window or a message window.</summary>
    public enum ADXRibbons { msrOutlookExplorer, msrOutlookMailCompose }

    public class ADXRibbonButton : Component
    {
        public string Caption { get; set; }
        public bool ToggleButton { get; set; }
        public bool Visible { get; set; } = true;
        public ADXRibbons Ribbons { get; set; }

        public event ADXRibbonOnAction_EventHandler OnClick;

        /// <summary>What the host does when the user clicks the button in the window context.</summary>
        public void DoClick(object context, bool pressed)
        {
            if (OnClick != null)
                OnClick(this, context, pressed);
        }
    }

    public class ADXAddinModule : Component
    {
        public static ADXAddinModule CurrentInstance { get; private set; }

        public object HostApplication { get; private set; }

        public readonly List<ADXRibbonButton> RibbonButtons = new List<ADXRibbonButton>();

        public event EventHandler AddinStartupComplete;
        public event EventHandler AddinBeginShutdown;
        public event ADXOlInspector_EventHandler OnInspectorActivate;

        /// <summary>What the host does to load the module, on its UI thread.</summary>
        public void Load(object hostApplication)
        {
            CurrentInstance = this;
            HostApplication = hostApplication;
            if (AddinStartupComplete != null)
                AddinStartupComplete(this, EventArgs.Empty);
        }

        /// <summary>What the host does to unload the module.</summary>
        public void Unload()
        {
            if (AddinBeginShutdown != null)
                AddinBeginShutdown(this, EventArgs.Empty);
            CurrentInstance = null;
            HostApplication = null;
        }

        internal void RaiseInspectorActivate(object inspector)
        {
            if (OnInspectorActivate != null)
                OnInspectorActivate(this, inspector);
        }
    }

    public abstract class ADXOutlookItemEvents
    {
        private MapiMessage connected;

        protected ADXOutlookItemEvents(ADXAddinModule module)
        {
        }

        public object ItemObj { get; private set; }

        public bool IsConnected { get { return connected != null; } }

        /// <summary>
        /// This stub connects only to mail items, leaves any other item disconnected without error
        /// and ignores eventsEnabled; Add-in Express also connects to other Outlook item types.
        /// </summary>
        public void ConnectTo(object item, bool eventsEnabled)
        {
            RemoveConnection();
            var mailItem = item as Microsoft.Office.Interop.Outlook.MailItem;
            if (mailItem == null)
                return;
            ItemObj = item;
            connected = mailItem.Message;
            connected.Listeners.Add(this);
        }

        public void RemoveConnection()
        {
            if (connected != null)
                connected.Listeners.Remove(this);
            connected = null;
            ItemObj = null;
        }

        public abstract void ProcessAttachmentAdd(object attachment);
        public abstract void ProcessAttachmentRead(object attachment);
        public abstract void ProcessBeforeAttachmentSave(object attachment, ADXCancelEventArgs e);
        public abstract void ProcessBeforeCheckNames(ADXCancelEventArgs e);
        public abstract void ProcessClose(ADXCancelEventArgs e);
        public abstract void ProcessCustomAction(object action, object response, ADXCancelEventArgs e);
        public abstract void ProcessCustomPropertyChange(string name);
        public abstract void ProcessForward(object forward, ADXCancelEventArgs e);
        public abstract void ProcessOpen(ADXCancelEventArgs e);
        public abstract void ProcessPropertyChange(string name);
        public abstract void ProcessRead();
        public abstract void ProcessReply(object response, ADXCancelEventArgs e);
        public abstract void ProcessReplyAll(object response, ADXCancelEventArgs e);
        public abstract void ProcessSend(ADXCancelEventArgs e);
        public abstract void ProcessWrite(ADXCancelEventArgs e);
        public abstract void ProcessBeforeDelete(object item, ADXCancelEventArgs e);
        public abstract void ProcessAttachmentRemove(object attachment);
        public abstract void ProcessBeforeAttachmentAdd(object attachment, ADXCancelEventArgs e);
        public abstract void ProcessBeforeAttachmentPreview(object attachment, ADXCancelEventArgs e);
        public abstract void ProcessBeforeAttachmentRead(object attachment, ADXCancelEventArgs e);
        public abstract void ProcessBeforeAttachmentWriteToTempFile(object attachment, ADXCancelEventArgs e);
        public abstract void ProcessUnload();
        public abstract void ProcessBeforeAutoSave(ADXCancelEventArgs e);
        public abstract void ProcessBeforeRead();
        public abstract void ProcessAfterWrite();
    }
}
