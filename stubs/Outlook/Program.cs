// Host example: does Outlook's part for the add-in on the stand-ins of stubs/Office. It starts the
// stand-in Outlook application for a profile user, loads WelneVik.AddinModule, shows a main window
// (stores, folders, items, New mail, Open, Reply, Reply all and the add-in's main-window buttons)
// and unloads the module on exit.
using System;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;
using OfficeStandIn;

namespace OutlookHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string name = args.Length > 1 ? args[0] : ConfigurationManager.AppSettings["ProfileUserName"];
            string address = args.Length > 1 ? args[1] : ConfigurationManager.AppSettings["ProfileUserAddress"];
            Application.EnableVisualStyles();
            Application.Run(new MainWindow(new _Application(name, address), new WelneVik.AddinModule()));
        }
    }

    public class MainWindow : Form
    {
        private readonly _Application app;
        private readonly ADXAddinModule module;
        private readonly MapiSession mapi;
        private readonly TreeView folders = new TreeView { Dock = DockStyle.Left, Width = 200, HideSelection = false };
        private readonly ListView items = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
        private readonly FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
        private readonly Timer refresh = new Timer { Interval = 1000 };
        private string shown = string.Empty;

        public MainWindow(_Application app, ADXAddinModule module)
        {
            this.app = app;
            this.module = module;
            mapi = (MapiSession)app.Session.MAPIOBJECT;
            Text = "Inbox - " + mapi.UserAddress + " - Outlook";
            Size = new Size(900, 560);
            foreach (string column in new[] { "Subject", "From", "To", "Attachments", "Sent" })
                items.Columns.Add(column, column == "Subject" ? 260 : 150);
            bar.Controls.Add(Button("New mail", () => ((MailItem)app.CreateItem(OlItemType.olMailItem)).Display()));
            bar.Controls.Add(Button("Open", () => Selected(m => m.Display())));
            bar.Controls.Add(Button("Reply", () => Selected(m => Respond(m, false))));
            bar.Controls.Add(Button("Reply all", () => Selected(m => Respond(m, true))));
            Controls.Add(items);
            Controls.Add(folders);
            Controls.Add(bar);
            folders.AfterSelect += (s, e) => ShowItems();
            items.DoubleClick += (s, e) => Selected(m => m.Display());
            refresh.Tick += (s, e) => RefreshView();
            OutlookWindows.Track(this);
            Shown += (s, e) =>
            {
                module.Load(app);
                foreach (var button in module.RibbonButtons.Where(b => b.Ribbons == ADXRibbons.msrOutlookExplorer))
                {
                    ADXRibbonButton current = button;
                    Button control = Button(current.Caption, () => current.DoClick(this, false));
                    control.Tag = current;
                    bar.Controls.Add(control);
                }
                RefreshView();
                refresh.Start();
            };
            FormClosing += (s, e) => module.Unload();
        }

        private static Button Button(string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => click();
            return button;
        }

        /// <summary>The item is opened first, so that the add-in's item events reach the reply.</summary>
        private void Respond(MailItem item, bool all)
        {
            item.Display();
            MailItem response = all ? item.ReplyAll() : item.Reply();
            if (response != null)
                response.Display();
        }

        private void Selected(Action<MailItem> action)
        {
            if (items.SelectedItems.Count == 1)
                action((MailItem)app.Session.GetItemFromID((string)items.SelectedItems[0].Tag));
        }

        private MapiFolder CurrentFolder
        {
            get { return folders.SelectedNode == null ? null : folders.SelectedNode.Tag as MapiFolder; }
        }

        private void RefreshView()
        {
            foreach (Control control in bar.Controls)
                if (control.Tag is ADXRibbonButton)
                    control.Visible = ((ADXRibbonButton)control.Tag).Visible;
            string now = string.Join("|", mapi.Stores.SelectMany(s => s.Root.AllFolders()).Select(f => f.EntryID + f.Name));
            if (now != shown)
            {
                shown = now;
                MapiFolder selected = CurrentFolder;
                folders.Nodes.Clear();
                foreach (MapiStore store in mapi.Stores.ToList())
                    folders.Nodes.Add(Node(store.Root, store.Name));
                folders.ExpandAll();
                folders.SelectedNode = Find(folders.Nodes, selected) ?? folders.Nodes[0].Nodes[0];
            }
            ShowItems();
        }

        private static TreeNode Node(MapiFolder folder, string name)
        {
            var node = new TreeNode(name) { Tag = folder };
            foreach (MapiFolder child in folder.Folders.ToList())
                node.Nodes.Add(Node(child, child.Name));
            return node;
        }

        private static TreeNode Find(TreeNodeCollection nodes, MapiFolder folder)
        {
            foreach (TreeNode node in nodes)
            {
                TreeNode found = node.Tag == folder ? node : Find(node.Nodes, folder);
                if (found != null)
                    return found;
            }
            return null;
        }

        private void ShowItems()
        {
            MapiFolder folder = CurrentFolder;
            var messages = folder == null ? new MapiMessage[0] : folder.Items.ToArray();
            string now = string.Join("|", messages.Select(m => m.EntryID + m.Subject + m.Attachments.Count + m.Sent));
            if (items.Tag as string == now)
                return;
            items.Tag = now;
            items.Items.Clear();
            foreach (MapiMessage m in messages)
            {
                var row = new ListViewItem(new[] { m.Subject ?? "", m.SenderEmail ?? "", m.To, string.Join(", ", m.Attachments.Select(a => a.DisplayName)), m.Sent ? "sent" : "" }) { Tag = m.EntryID };
                items.Items.Add(row);
            }
        }
    }
}
