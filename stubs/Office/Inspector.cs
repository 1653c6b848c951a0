// Stand-in for Outlook's message window (Inspector): a WinForms window whose Text is the Caption,
// with To, Subject, Body, attachments, the add-in's message-window ribbon buttons, Send and Close.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using OfficeStandIn;

namespace Microsoft.Office.Interop.Outlook
{
    public class Inspector : ComObject
    {
        private readonly MailItem item;
        private InspectorForm form;
        private bool closed;

        internal Inspector(MailItem item)
        {
            this.item = item;
        }

        public string Caption
        {
            get { return (string.IsNullOrEmpty(item.Message.Subject) ? "Untitled" : item.Message.Subject) + " - Message"; }
        }

        public object CurrentItem { get { return new MailItem(item.Mapi, item.Message); } }

        public NameSpace Session { get { return new NameSpace(item.Mapi); } }

        /// <summary>Shows the window (on the calling UI thread) or brings it to the front, and activates it.</summary>
        public void Display()
        {
            if (form == null)
            {
                closed = false;
                form = new InspectorForm(this, item);
                form.Show();
            }
            form.Activate();
            Activated();
        }

        /// <summary>Raises the item's ProcessClose once and closes the window.</summary>
        public void Close(OlInspectorClose saveMode)
        {
            // saveMode is ignored, so olSave saves nothing here, whereas Outlook saves the item's
            // changes when closing with olSave.
            if (closed)
                return;
            closed = true;
            item.RaiseClose();
            if (form != null && !form.IsDisposed)
            {
                // Mono disables every window while any modal dialog is open; Outlook closes its own.
                form.Enabled = true;
                form.Close();
            }
            form = null;
            item.Message.Inspector = null;
        }

        internal void Activated()
        {
            if (ADXAddinModule.CurrentInstance != null)
                ADXAddinModule.CurrentInstance.RaiseInspectorActivate(this);
        }
    }

    internal class InspectorForm : Form
    {
        private readonly Inspector Inspector;
        private readonly MailItem item;
        private readonly ListBox attachments = new ListBox { Dock = DockStyle.Fill };

        internal InspectorForm(Inspector inspector, MailItem item)
        {
            Inspector = inspector;
            this.item = item;
            Text = inspector.Caption;
            Size = new Size(640, 480);
            MapiMessage message = item.Message;

            var to = new TextBox { Name = "To", Text = message.To, Dock = DockStyle.Top };
            var subject = new TextBox { Name = "Subject", Text = message.Subject, Dock = DockStyle.Top };
            var body = new TextBox { Name = "Body", Text = message.Body, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            to.TextChanged += (s, e) => message.To = to.Text;
            subject.TextChanged += (s, e) => { message.Subject = subject.Text; Text = inspector.Caption; };
            body.TextChanged += (s, e) => message.SetBody(body.Text);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            bar.Controls.Add(Button("Send", (s, e) => { item.Send(); if (message.Sent) Inspector.Close(OlInspectorClose.olDiscard); }));
            bar.Controls.Add(Button("Close", (s, e) => Inspector.Close(OlInspectorClose.olDiscard)));
            bar.Controls.Add(Button("Attach file...", (s, e) => AttachFile()));
            if (ADXAddinModule.CurrentInstance != null)
                foreach (var ribbonButton in ADXAddinModule.CurrentInstance.RibbonButtons.Where(b => b.Ribbons == ADXRibbons.msrOutlookMailCompose))
                {
                    ADXRibbonButton current = ribbonButton;
                    if (current.ToggleButton)
                    {
                        var check = new CheckBox { Text = current.Caption, Appearance = Appearance.Button, AutoSize = true };
                        check.Click += (s, e) => current.DoClick(Inspector, check.Checked);
                        bar.Controls.Add(check);
                    }
                    else
                        bar.Controls.Add(Button(current.Caption, (s, e) => current.DoClick(Inspector, false)));
                }

            var fields = new TableLayoutPanel { Dock = DockStyle.Top, Height = 60, ColumnCount = 2 };
            fields.Controls.Add(new Label { Text = "To", AutoSize = true });
            fields.Controls.Add(to);
            fields.Controls.Add(new Label { Text = "Subject", AutoSize = true });
            fields.Controls.Add(subject);
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            to.Dock = subject.Dock = DockStyle.Fill;
            var attachPanel = new Panel { Dock = DockStyle.Bottom, Height = 70 };
            attachPanel.Controls.Add(attachments);
            ListAttachments();

            Controls.Add(body);
            Controls.Add(attachPanel);
            Controls.Add(fields);
            Controls.Add(bar);
            OutlookWindows.Track(this);
            Activated += (s, e) => Inspector.Activated();
            FormClosed += (s, e) => Inspector.Close(OlInspectorClose.olDiscard);
        }

        private static Button Button(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        private void AttachFile()
        {
            using (var dialog = new OpenFileDialog())
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    item.Attachments.Add(dialog.FileName);
                    ListAttachments();
                }
        }

        private void ListAttachments()
        {
            attachments.Items.Clear();
            foreach (var attachment in item.Message.Attachments)
                attachments.Items.Add(attachment.DisplayName + " (" + attachment.Data.Length + " bytes)");
        }
    }
}
