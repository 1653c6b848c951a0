/*
 * Shows and edits the settings object held by the current AddinModule, across four tabs: general
 * options with the new-message schedule, an email and password grid, account credentials, and
 * proxy settings. OnLoad copies the settings into the controls, calls adjustProxyUI, and binds the
 * grid to a fresh DataTable. The OK click runs in this order: validate the grid, write and apply
 * the proxy values, log on with the account tab's credentials, then save the account tab, replace
 * the entries, and write the general options. The scheduler is restarted only when the interval
 * setting needs it. Cancel sets no settings values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AddinExpress.MSO;
using Common.Logging;
using WelneVik.Impl;

namespace WelneVik.GUI
{
    /// <summary>
    ///   Wraps Solterex Settings dialog and implmeents it's behavior.
    /// </summary>
    public class SolterexSettingsDialog : Form
    {
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private Panel panel1;
        private DataGridView dataGridView1;
        private Button buttonCancel;
        private Button buttonOK;
        private DataGridViewTextBoxColumn EmailAddress;
        private DataGridViewTextBoxColumn Password;
        /// <summary>
        /// Account tab control whose Username and Password feed the logon in ValidateCredentials;
        /// it is loaded with UpdateUI in OnLoad and persisted with Save on OK.
        /// </summary>
        private tabSolterex tabSolterex1;
        private TabPage tabPage3;
        private GroupBox groupBox2;
        private CheckBox checkBoxAutoUpdate;
        private GroupBox groupBox1;
        private CheckBox checkBoxDisplayInMainInspector;
        private LinkLabel linkLabel1;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private GroupBox groupBox3;
        private Label label1;
        private NumericUpDown numericUpDownCheckForNewMsgsMinutes;
        private CheckBox checkBoxCheckForNewMsgsEvery;
        private CheckBox checkBoxCheckForNewMsgsAtStart;
        private TabPage tabPageProxy;
        private GroupBox groupBoxProxy;
        private TextBox textBoxPassword;
        private Label labelPassword;
        private TextBox textBoxUsername;
        private Label labelUsername;
        private CheckBox checkBoxAuthentication;
        private Label labelPort;
        private NumericUpDown numericUpDownPort;
        private TextBox textBoxHostname;
        private Label labelHostname;
        private RadioButton radioButtonManualyConfigure;
        private RadioButton radioButtonUseIESettings;
        private CheckBox checkBoxUseProxy;
        private Panel panelProxySettings;
        private Panel panelCredentials;
        private Panel panel2;
        private Label label2;
        private GroupBox groupBox4;
        private CheckBox checkBoxAlwaysAsk;

        /// <summary>
        ///   Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public SolterexSettingsDialog()
        {
            InitializeComponent();

            linkLabel1.LinkClicked += linkLabel1_LinkClicked;
            // Overwrites the designer's placeholder status text with the running assembly's
            // version.
            toolStripStatusLabel1.Text = GetType().Assembly.GetName().Version.ToString();
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            linkLabel1.LinkVisited = true;
            Process.Start("https://support.example/Contact");
        }

        private void RebindGrid()
        {
            // The result is taken from the shared AddinModule instance, so the grid reflects
            // whatever entries that settings object holds when the dialog loads.
            var entries = ((AddinModule) ADXAddinModule.CurrentInstance).Settings == null
                              ? null
                              : ((AddinModule) ADXAddinModule.CurrentInstance).Settings.Entries;

            // The column names must match the grid columns' DataPropertyName values so the cells
            // bind; validateGrid and updateEntries read rows back by these same names.
            var data = new DataTable();
            data.Columns.Add("EmailAddress");
            data.Columns.Add("Password");

            foreach (var e in entries)
            {
                var row = data.NewRow();
                row["EmailAddress"] = e.EmailAddress;
                row["Password"] = e.Password;

                data.Rows.Add(row);
            }

            dataGridView1.DataSource = data;
        }

        protected override void OnLoad(EventArgs e)
        {
            // Runs before the base OnLoad, so every control holds stored values before the Load
            // event fires and the form is shown.
            tabSolterex1.UpdateUI();

            var settings = ((AddinModule) ADXAddinModule.CurrentInstance).Settings;

            //General
            checkBoxDisplayInMainInspector.Checked = settings.DisplayInMainInspector;
            checkBoxAutoUpdate.Checked = settings.AutoUpdate;
            checkBoxCheckForNewMsgsAtStart.Checked = settings.CheckForNewMsgsOnStart;
            checkBoxCheckForNewMsgsEvery.Checked = settings.CheckForNewMsgsEvery;
            checkBoxAlwaysAsk.Checked = settings.UseAlwaysAsk;
            // NumericUpDown throws when Value is set below Minimum, so a stored interval under the
            // designer minimum of 5 is raised to it; a stored 0 shows as 5.
            numericUpDownCheckForNewMsgsMinutes.Value = settings.CheckForNewMsgsEveryMinutes < numericUpDownCheckForNewMsgsMinutes.Minimum
                                                            ? numericUpDownCheckForNewMsgsMinutes.Minimum
                                                            : settings.CheckForNewMsgsEveryMinutes;

            //Proxy
            checkBoxUseProxy.Checked = settings.UseProxy;
            radioButtonUseIESettings.Checked = settings.ProxyType == ProxyType.IE;
            radioButtonManualyConfigure.Checked = settings.ProxyType == ProxyType.Custom;
            textBoxHostname.Text = settings.ProxyHost;
            // A stored port of 0 or less becomes 1, the control's minimum; 8080 is kept as is.
            numericUpDownPort.Value = settings.ProxyPort > 0 ? settings.ProxyPort : 1;
            checkBoxAuthentication.Checked = settings.ProxyRequiresAuthentication;
            textBoxUsername.Text = settings.ProxyUsername;
            textBoxPassword.Text = settings.ProxyPassword;

            // Setting the check boxes above may not raise CheckedChanged when a value is
            // unchanged, so the enabled states are recomputed once here.
            adjustProxyUI();

            RebindGrid();
            base.OnLoad(e);
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Row errors are placed on the grid by validateGrid, and the dialog stays open so the
            // user can correct them.
            if (!validateGrid())
            {
                MessageBox.Show(this, "Passwords tab contains invlid values.");
                return;
            }

            var settings = ((AddinModule) ADXAddinModule.CurrentInstance).Settings;

            //Proxy
            settings.UseProxy = checkBoxUseProxy.Checked;
            // Any state other than the IE radio button is saved as Custom, including the case
            // where neither radio button is checked.
            settings.ProxyType = radioButtonUseIESettings.Checked ? ProxyType.IE : ProxyType.Custom;
            settings.ProxyHost = textBoxHostname.Text;
            settings.ProxyPort = (int) numericUpDownPort.Value;
            settings.ProxyRequiresAuthentication = checkBoxAuthentication.Checked;
            settings.ProxyUsername = textBoxUsername.Text;
            settings.ProxyPassword = textBoxPassword.Text;
            // The proxy values are stored and applied before ValidateCredentials runs. If the
            // logon fails, the method returns, but these proxy values stay set on the settings
            // object.
            settings.AdjustProxy();

            var role = string.Empty;
            // A failed logon returns without setting DialogResult, so the dialog stays open and no
            // account, entry or general settings are saved.
            if (!ValidateCredentials(ref role))
                return;

            //save
            tabSolterex1.Save();

            updateEntries();

            settings.Role = role;
            settings.ConfigureLater = false;

            //General
            settings.CheckForNewMsgsOnStart = checkBoxCheckForNewMsgsAtStart.Checked;
            settings.DisplayInMainInspector = checkBoxDisplayInMainInspector.Checked;
            settings.AutoUpdate = checkBoxAutoUpdate.Checked;
            settings.UseAlwaysAsk = checkBoxAlwaysAsk.Checked;

            // The scheduler is restarted only when the periodic check is switched on, or stays on
            // with a new interval. For example, if the stored value is on with 10 minutes and the
            // user picks 15, the scheduler is restarted. Unchecking the box takes the else branch,
            // which only stores the values.
            if ((checkBoxCheckForNewMsgsEvery.Checked && !settings.CheckForNewMsgsEvery) ||
                (checkBoxCheckForNewMsgsEvery.Checked &&
                 settings.CheckForNewMsgsEveryMinutes != numericUpDownCheckForNewMsgsMinutes.Value))
            {
                settings.CheckForNewMsgsEvery = checkBoxCheckForNewMsgsEvery.Checked;
                settings.CheckForNewMsgsEveryMinutes = (int) numericUpDownCheckForNewMsgsMinutes.Value;
                Impl.Scheduler.Instance.Uninitialize();
                Impl.Scheduler.Instance.InitializeScheduler();
            }
            else
            {
                settings.CheckForNewMsgsEvery = checkBoxCheckForNewMsgsEvery.Checked;
                settings.CheckForNewMsgsEveryMinutes = (int) numericUpDownCheckForNewMsgsMinutes.Value;
            }

            // Setting DialogResult on a modally shown form closes it; every early return above
            // leaves it open.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Returns the logon outcome alone. The passphrase step below reports its own result in a
        /// message box and does not change the returned value. The role is filled by Logon through
        /// the ref argument, and buttonOK_Click stores it.
        /// </summary>
        private bool ValidateCredentials(ref string role)
        {
            string returnML = string.Empty;
            string returnCode = string.Empty;
            bool isInboxPasswordSet = false;
            int accountPkId = 0;
            var valid = Impl.SolterexUtility.Logon(tabSolterex1.Username, tabSolterex1.Password, ref returnML,
                                                      ref returnCode, ref role, ref isInboxPasswordSet, ref accountPkId);
            if (!valid)
                MessageBox.Show(this, returnCode, "ERROR");
            else if (accountPkId == 0) // means user is pre-inbox-passphrase but not confirmed his ownership
            {
                var dlg = new InboxPassphraseDialog();
                if (dlg.ShowDialog(Impl.SolterexUtility.GetOutlookMainWindowHandle()) ==
                    DialogResult.OK)
                {
                    string message = null;
                    var isConfirmedOwner = Impl.SolterexUtility.RemoveInboxPassphrase(tabSolterex1.Username, tabSolterex1.Password, dlg.InboxPassphrase, ref message);

                    MessageBox.Show(Impl.SolterexUtility.GetOutlookMainWindowHandle(),
                                         isConfirmedOwner
                                             ? "Your account is successfully upgraded."
                                             : message, isConfirmedOwner ? "Success" : "Error", MessageBoxButtons.OK,
                                         isConfirmedOwner ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                }
            }
            return valid;
        }

        //Update entires from grid.
        private void updateEntries()
        {
            var settings = ((AddinModule) ADXAddinModule.CurrentInstance).Settings;
            // Replaces the whole list rather than merging, so rows removed from the grid disappear
            // from the settings. The entries follow the table's row order, not the grid's sort
            // order.
            settings.Entries = new List<PasswordEntry>();
            foreach (var row in (dataGridView1.DataSource as DataTable).Rows)
            {
                PasswordEntry entry = new PasswordEntry();
                entry.EmailAddress = ((DataRow) row)["EmailAddress"].ToString();
                entry.Password = ((DataRow) row)["Password"].ToString();

                settings.Entries.Add(entry);
            }
        }

        private void dataGridView1_DefaultValuesNeeded(object sender, DataGridViewRowEventArgs e)
        {
            // These placeholders fill the new-row line, so a freshly added row is not empty and
            // passes the emptiness checks unless the user clears it.
            e.Row.Cells[0].Value = "emailaddress@sample.com";
            e.Row.Cells[1].Value = "Encryption Key";
        }

        private void checkBoxCheckForNewMsgsEvery_CheckedChanged(object sender, EventArgs e)
        {
            // The minutes box starts disabled in the designer and is enabled only through this
            // handler.
            numericUpDownCheckForNewMsgsMinutes.Enabled = ((CheckBox) sender).Checked;
        }

        private void checkBoxUseProxy_CheckedChanged(object sender, EventArgs e)
        {
            adjustProxyUI();
        }

        private void radioButtonUseIESettings_CheckedChanged(object sender, EventArgs e)
        {
            adjustProxyUI();
        }

        private void checkBoxAuthentication_CheckedChanged(object sender, EventArgs e)
        {
            adjustProxyUI();
        }

        /// <summary>
        /// Enabling is applied level by level. The first loop also disables checkBoxUseProxy
        /// itself, which is why it is re-enabled at the end. A disabled parent panel makes its
        /// children unusable even when their own flag is true, so with Use Proxy unchecked the
        /// host, port and credential fields all stay inert.
        /// </summary>
        private void adjustProxyUI()
        {
            foreach (Control ctrl in groupBoxProxy.Controls)
                ctrl.Enabled = checkBoxUseProxy.Checked;

            foreach (Control ctrl in panelProxySettings.Controls)
                ctrl.Enabled = radioButtonManualyConfigure.Checked;

            foreach (Control ctrl in panelCredentials.Controls)
                ctrl.Enabled = checkBoxAuthentication.Checked;

            checkBoxUseProxy.Enabled = true;
        }

        /// <summary>
        /// Marks every bad row through the grid's ErrorText and keeps checking instead of stopping
        /// at the first error. A missing or unbound table counts as valid.
        /// </summary>
        private bool validateGrid()
        {
            var data = dataGridView1.DataSource as DataTable;
            var rslt = true;
            int index;

            if (data == null)
                return rslt;

            foreach (DataRow row in data.Rows)
            {
                index = gridRowIndex(row);

                if (string.IsNullOrEmpty(row["EmailAddress"].ToString()))
                {
                    dataGridView1.Rows[index].ErrorText = "Email address must not be empty";
                    rslt = false;
                }
                else
                {
                    Regex reg =
                        new Regex(@"\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*");
                    var match = reg.Match(row["EmailAddress"].ToString());
                    if (!match.Success)
                    {
                        dataGridView1.Rows[index].ErrorText = "Email address is not in the correct format.";
                        rslt = false;
                    }
                }

                // Runs after the email checks, so when both fail the row shows the password
                // message.
                if (string.IsNullOrEmpty(row["Password"].ToString()))
                {
                    dataGridView1.Rows[index].ErrorText = "Password mus not be empty.";
                    rslt = false;
                }
            }

            var list = new List<PasswordEntry>();
            foreach (DataRow row in data.Rows)
            {
                PasswordEntry entry = new PasswordEntry();
                entry.EmailAddress = row["EmailAddress"].ToString();
                entry.Password = row["Password"].ToString();

                list.Add(entry);
            }

            var dupes = list.GroupBy(x => x.EmailAddress).Where(grp => grp.Count() > 1).SelectMany(x => x).ToList();
            foreach (var dupe in dupes)
            {
                // The entries list mirrors data.Rows in order, which the grid's sort may not.
                index = gridRowIndex(data.Rows[list.IndexOf(dupe)]);
                dataGridView1.Rows[index].ErrorText = "Duplicate email in list.";
                rslt = false;
            }


            return rslt;
        }

        /// <summary>
        /// The grid row that shows a row of the bound table, wherever sorting has put it.
        /// </summary>
        private int gridRowIndex(DataRow row)
        {
            // Matches by DataRow identity through the row view each grid row is bound to. The
            // new-row placeholder has no DataRowView and is skipped. First throws if no grid row
            // shows the given row.
            return dataGridView1.Rows.Cast<DataGridViewRow>().First(r => r.DataBoundItem is DataRowView && ((DataRowView) r.DataBoundItem).Row == row).Index;
        }

        #region InitializeComponent

        /// <summary>
        ///   Clean up any resources being used.
        /// </summary>
        /// <param name = "disposing"> True if managed resources should be disposed; otherwise, false. </param>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit Dispose and not during finalization,
            // following the usual Dispose(bool) pattern.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the four tabs, the OK and Cancel panel, and the status strip, and wires the
        /// CheckedChanged, DefaultValuesNeeded and OK Click handlers. Cancel closes the dialog
        /// through its DialogResult and the form's CancelButton, without a handler. Both proxy
        /// radio buttons share one handler, since either change needs the same recomputation.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(SolterexSettingsDialog));
            tabControl1 = new TabControl();
            tabPage3 = new TabPage();
            groupBox4 = new GroupBox();
            checkBoxAlwaysAsk = new CheckBox();
            groupBox2 = new GroupBox();
            checkBoxAutoUpdate = new CheckBox();
            linkLabel1 = new LinkLabel();
            groupBox3 = new GroupBox();
            label1 = new Label();
            numericUpDownCheckForNewMsgsMinutes = new NumericUpDown();
            checkBoxCheckForNewMsgsEvery = new CheckBox();
            checkBoxCheckForNewMsgsAtStart = new CheckBox();
            groupBox1 = new GroupBox();
            checkBoxDisplayInMainInspector = new CheckBox();
            tabPage1 = new TabPage();
            dataGridView1 = new DataGridView();
            EmailAddress = new DataGridViewTextBoxColumn();
            Password = new DataGridViewTextBoxColumn();
            panel2 = new Panel();
            label2 = new Label();
            tabPage2 = new TabPage();
            tabSolterex1 = new tabSolterex();
            tabPageProxy = new TabPage();
            groupBoxProxy = new GroupBox();
            panelProxySettings = new Panel();
            panelCredentials = new Panel();
            labelPassword = new Label();
            labelUsername = new Label();
            textBoxPassword = new TextBox();
            textBoxUsername = new TextBox();
            labelHostname = new Label();
            textBoxHostname = new TextBox();
            numericUpDownPort = new NumericUpDown();
            labelPort = new Label();
            checkBoxAuthentication = new CheckBox();
            radioButtonManualyConfigure = new RadioButton();
            radioButtonUseIESettings = new RadioButton();
            checkBoxUseProxy = new CheckBox();
            panel1 = new Panel();
            buttonCancel = new Button();
            buttonOK = new Button();
            statusStrip1 = new StatusStrip();
            toolStripStatusLabel1 = new ToolStripStatusLabel();
            tabControl1.SuspendLayout();
            tabPage3.SuspendLayout();
            groupBox4.SuspendLayout();
            groupBox2.SuspendLayout();
            groupBox3.SuspendLayout();
            ((ISupportInitialize) numericUpDownCheckForNewMsgsMinutes).BeginInit();
            groupBox1.SuspendLayout();
            tabPage1.SuspendLayout();
            ((ISupportInitialize) dataGridView1).BeginInit();
            panel2.SuspendLayout();
            tabPage2.SuspendLayout();
            tabPageProxy.SuspendLayout();
            groupBoxProxy.SuspendLayout();
            panelProxySettings.SuspendLayout();
            panelCredentials.SuspendLayout();
            ((ISupportInitialize) numericUpDownPort).BeginInit();
            panel1.SuspendLayout();
            statusStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // tabControl1
            // 
            tabControl1.Controls.Add(tabPage3);
            tabControl1.Controls.Add(tabPage1);
            tabControl1.Controls.Add(tabPage2);
            tabControl1.Controls.Add(tabPageProxy);
            tabControl1.Dock = DockStyle.Fill;
            tabControl1.Location = new Point(0, 0);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new Size(805, 334);
            tabControl1.TabIndex = 0;
            // 
            // tabPage3
            // 
            tabPage3.Controls.Add(groupBox4);
            tabPage3.Controls.Add(groupBox2);
            tabPage3.Controls.Add(linkLabel1);
            tabPage3.Controls.Add(groupBox3);
            tabPage3.Controls.Add(groupBox1);
            tabPage3.Location = new Point(4, 22);
            tabPage3.Name = "tabPage3";
            tabPage3.Padding = new Padding(3);
            tabPage3.Size = new Size(797, 308);
            tabPage3.TabIndex = 2;
            tabPage3.Text = "General";
            tabPage3.UseVisualStyleBackColor = true;
            // 
            // groupBox4
            // 
            groupBox4.Controls.Add(checkBoxAlwaysAsk);
            groupBox4.Dock = DockStyle.Top;
            groupBox4.Location = new Point(3, 174);
            groupBox4.Name = "groupBox4";
            groupBox4.Size = new Size(791, 44);
            groupBox4.TabIndex = 4;
            groupBox4.TabStop = false;
            groupBox4.Text = "Use Solterex";
            // 
            // checkBoxAlwaysAsk
            // 
            checkBoxAlwaysAsk.AutoSize = true;
            checkBoxAlwaysAsk.Location = new Point(12, 18);
            checkBoxAlwaysAsk.Name = "checkBoxAlwaysAsk";
            checkBoxAlwaysAsk.Size = new Size(79, 17);
            checkBoxAlwaysAsk.TabIndex = 0;
            checkBoxAlwaysAsk.Text = "Always ask";
            checkBoxAlwaysAsk.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            groupBox2.Controls.Add(checkBoxAutoUpdate);
            groupBox2.Dock = DockStyle.Top;
            groupBox2.Location = new Point(3, 130);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new Size(791, 44);
            groupBox2.TabIndex = 1;
            groupBox2.TabStop = false;
            groupBox2.Text = "Automatic updates";
            // 
            // checkBoxAutoUpdate
            // 
            checkBoxAutoUpdate.AutoSize = true;
            checkBoxAutoUpdate.Location = new Point(12, 18);
            checkBoxAutoUpdate.Name = "checkBoxAutoUpdate";
            checkBoxAutoUpdate.Size = new Size(266, 17);
            checkBoxAutoUpdate.TabIndex = 0;
            checkBoxAutoUpdate.Text = "Notify me about updates to Solterex Outlook add in";
            checkBoxAutoUpdate.UseVisualStyleBackColor = true;
            // 
            // linkLabel1
            // 
            linkLabel1.AutoSize = true;
            linkLabel1.LinkArea = new LinkArea(56, 66);
            linkLabel1.Location = new Point(112, 235);
            linkLabel1.Name = "linkLabel1";
            linkLabel1.Size = new Size(358, 17);
            linkLabel1.TabIndex = 2;
            linkLabel1.TabStop = true;
            linkLabel1.Text = "Do you have a question or comment about Solterex add in? Contact Us";
            linkLabel1.UseCompatibleTextRendering = true;
            // 
            // groupBox3
            // 
            groupBox3.Controls.Add(label1);
            groupBox3.Controls.Add(numericUpDownCheckForNewMsgsMinutes);
            groupBox3.Controls.Add(checkBoxCheckForNewMsgsEvery);
            groupBox3.Controls.Add(checkBoxCheckForNewMsgsAtStart);
            groupBox3.Dock = DockStyle.Top;
            groupBox3.Location = new Point(3, 73);
            groupBox3.Name = "groupBox3";
            groupBox3.Size = new Size(791, 57);
            groupBox3.TabIndex = 3;
            groupBox3.TabStop = false;
            groupBox3.Text = "Schedule";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(575, 20);
            label1.Name = "label1";
            label1.Size = new Size(43, 13);
            label1.TabIndex = 3;
            label1.Text = "minutes";
            // 
            // numericUpDownCheckForNewMsgsMinutes
            // 
            numericUpDownCheckForNewMsgsMinutes.Enabled = false;
            numericUpDownCheckForNewMsgsMinutes.Location = new Point(509, 17);
            numericUpDownCheckForNewMsgsMinutes.Minimum = new decimal(new[]
                                                                          {
                                                                              5,
                                                                              0,
                                                                              0,
                                                                              0
                                                                          });
            numericUpDownCheckForNewMsgsMinutes.Name = "numericUpDownCheckForNewMsgsMinutes";
            numericUpDownCheckForNewMsgsMinutes.Size = new Size(64, 20);
            numericUpDownCheckForNewMsgsMinutes.TabIndex = 2;
            numericUpDownCheckForNewMsgsMinutes.Value = new decimal(new[]
                                                                        {
                                                                            5,
                                                                            0,
                                                                            0,
                                                                            0
                                                                        });
            // 
            // checkBoxCheckForNewMsgsEvery
            // 
            checkBoxCheckForNewMsgsEvery.AutoSize = true;
            checkBoxCheckForNewMsgsEvery.Location = new Point(286, 18);
            checkBoxCheckForNewMsgsEvery.Name = "checkBoxCheckForNewMsgsEvery";
            checkBoxCheckForNewMsgsEvery.Size = new Size(174, 17);
            checkBoxCheckForNewMsgsEvery.TabIndex = 1;
            checkBoxCheckForNewMsgsEvery.Text = "Check for new messages every";
            checkBoxCheckForNewMsgsEvery.UseVisualStyleBackColor = true;
            checkBoxCheckForNewMsgsEvery.CheckedChanged += checkBoxCheckForNewMsgsEvery_CheckedChanged;
            // 
            // checkBoxCheckForNewMsgsAtStart
            // 
            checkBoxCheckForNewMsgsAtStart.AutoSize = true;
            checkBoxCheckForNewMsgsAtStart.Location = new Point(12, 18);
            checkBoxCheckForNewMsgsAtStart.Name = "checkBoxCheckForNewMsgsAtStart";
            checkBoxCheckForNewMsgsAtStart.Size = new Size(192, 17);
            checkBoxCheckForNewMsgsAtStart.TabIndex = 0;
            checkBoxCheckForNewMsgsAtStart.Text = "Check for new messages at startup";
            checkBoxCheckForNewMsgsAtStart.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(checkBoxDisplayInMainInspector);
            groupBox1.Dock = DockStyle.Top;
            groupBox1.Location = new Point(3, 3);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(791, 70);
            groupBox1.TabIndex = 0;
            groupBox1.TabStop = false;
            groupBox1.Text = "User interface";
            // 
            // checkBoxDisplayInMainInspector
            // 
            checkBoxDisplayInMainInspector.AutoSize = true;
            checkBoxDisplayInMainInspector.Location = new Point(12, 18);
            checkBoxDisplayInMainInspector.Name = "checkBoxDisplayInMainInspector";
            checkBoxDisplayInMainInspector.Size = new Size(255, 17);
            checkBoxDisplayInMainInspector.TabIndex = 0;
            checkBoxDisplayInMainInspector.Text = "Display Solterex settings on main Outlook toolbar";
            checkBoxDisplayInMainInspector.UseVisualStyleBackColor = true;
            // 
            // tabPage1
            // 
            tabPage1.Controls.Add(dataGridView1);
            tabPage1.Controls.Add(panel2);
            tabPage1.Location = new Point(4, 22);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new Padding(3);
            tabPage1.Size = new Size(797, 308);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "Passwords";
            tabPage1.UseVisualStyleBackColor = true;
            // 
            // dataGridView1
            // 
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Columns.AddRange(new DataGridViewColumn[]
                                               {
                                                   EmailAddress,
                                                   Password
                                               });
            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.Location = new Point(3, 111);
            dataGridView1.Name = "dataGridView1";
            dataGridView1.RowTemplate.Height = 24;
            dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView1.Size = new Size(791, 194);
            dataGridView1.TabIndex = 0;
            dataGridView1.DefaultValuesNeeded += dataGridView1_DefaultValuesNeeded;
            // 
            // EmailAddress
            // 
            EmailAddress.DataPropertyName = "EmailAddress";
            EmailAddress.HeaderText = "Email Address";
            EmailAddress.Name = "EmailAddress";
            EmailAddress.Width = 250;
            // 
            // Password
            // 
            Password.DataPropertyName = "Password";
            Password.HeaderText = "Password";
            Password.Name = "Password";
            Password.Width = 200;
            // 
            // panel2
            // 
            panel2.Controls.Add(label2);
            panel2.Dock = DockStyle.Top;
            panel2.Location = new Point(3, 3);
            panel2.Name = "panel2";
            panel2.Size = new Size(791, 108);
            panel2.TabIndex = 1;
            // 
            // label2
            // 
            label2.Location = new Point(2, 2);
            label2.Name = "label2";
            label2.Size = new Size(715, 103);
            label2.TabIndex = 0;
            label2.Text = resources.GetString("label2.Text");
            // 
            // tabPage2
            // 
            tabPage2.Controls.Add(tabSolterex1);
            tabPage2.Location = new Point(4, 22);
            tabPage2.Name = "tabPage2";
            tabPage2.Padding = new Padding(3);
            tabPage2.Size = new Size(797, 308);
            tabPage2.TabIndex = 1;
            tabPage2.Text = "Account Settings";
            tabPage2.UseVisualStyleBackColor = true;
            // 
            // tabSolterex1
            // 
            tabSolterex1.Dock = DockStyle.Fill;
            tabSolterex1.Location = new Point(3, 3);
            tabSolterex1.Margin = new Padding(4);
            tabSolterex1.Name = "tabSolterex1";
            tabSolterex1.Size = new Size(791, 302);
            tabSolterex1.TabIndex = 0;
            // 
            // tabPageProxy
            // 
            tabPageProxy.Controls.Add(groupBoxProxy);
            tabPageProxy.Location = new Point(4, 22);
            tabPageProxy.Name = "tabPageProxy";
            tabPageProxy.Padding = new Padding(3);
            tabPageProxy.Size = new Size(797, 308);
            tabPageProxy.TabIndex = 3;
            tabPageProxy.Text = "Proxy";
            tabPageProxy.UseVisualStyleBackColor = true;
            // 
            // groupBoxProxy
            // 
            groupBoxProxy.Controls.Add(panelProxySettings);
            groupBoxProxy.Controls.Add(radioButtonManualyConfigure);
            groupBoxProxy.Controls.Add(radioButtonUseIESettings);
            groupBoxProxy.Controls.Add(checkBoxUseProxy);
            groupBoxProxy.Dock = DockStyle.Fill;
            groupBoxProxy.Location = new Point(3, 3);
            groupBoxProxy.Name = "groupBoxProxy";
            groupBoxProxy.Size = new Size(791, 302);
            groupBoxProxy.TabIndex = 0;
            groupBoxProxy.TabStop = false;
            // 
            // panelProxySettings
            // 
            panelProxySettings.Controls.Add(panelCredentials);
            panelProxySettings.Controls.Add(labelHostname);
            panelProxySettings.Controls.Add(textBoxHostname);
            panelProxySettings.Controls.Add(numericUpDownPort);
            panelProxySettings.Controls.Add(labelPort);
            panelProxySettings.Controls.Add(checkBoxAuthentication);
            panelProxySettings.Location = new Point(23, 82);
            panelProxySettings.Name = "panelProxySettings";
            panelProxySettings.Size = new Size(394, 213);
            panelProxySettings.TabIndex = 12;
            // 
            // panelCredentials
            // 
            panelCredentials.Controls.Add(labelPassword);
            panelCredentials.Controls.Add(labelUsername);
            panelCredentials.Controls.Add(textBoxPassword);
            panelCredentials.Controls.Add(textBoxUsername);
            panelCredentials.Location = new Point(0, 111);
            panelCredentials.Name = "panelCredentials";
            panelCredentials.Size = new Size(278, 98);
            panelCredentials.TabIndex = 12;
            // 
            // labelPassword
            // 
            labelPassword.AutoSize = true;
            labelPassword.Location = new Point(3, 49);
            labelPassword.Name = "labelPassword";
            labelPassword.Size = new Size(53, 13);
            labelPassword.TabIndex = 10;
            labelPassword.Text = "Password";
            // 
            // labelUsername
            // 
            labelUsername.AutoSize = true;
            labelUsername.Location = new Point(3, 6);
            labelUsername.Name = "labelUsername";
            labelUsername.Size = new Size(55, 13);
            labelUsername.TabIndex = 8;
            labelUsername.Text = "Username";
            // 
            // textBoxPassword
            // 
            textBoxPassword.Location = new Point(6, 70);
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.Size = new Size(225, 20);
            textBoxPassword.TabIndex = 11;
            // 
            // textBoxUsername
            // 
            textBoxUsername.Location = new Point(6, 26);
            textBoxUsername.Name = "textBoxUsername";
            textBoxUsername.Size = new Size(225, 20);
            textBoxUsername.TabIndex = 9;
            // 
            // labelHostname
            // 
            labelHostname.AutoSize = true;
            labelHostname.Location = new Point(3, 5);
            labelHostname.Name = "labelHostname";
            labelHostname.Size = new Size(117, 13);
            labelHostname.TabIndex = 3;
            labelHostname.Text = "Hostname / IP Address";
            // 
            // textBoxHostname
            // 
            textBoxHostname.Location = new Point(6, 26);
            textBoxHostname.Name = "textBoxHostname";
            textBoxHostname.Size = new Size(301, 20);
            textBoxHostname.TabIndex = 4;
            // 
            // numericUpDownPort
            // 
            numericUpDownPort.Location = new Point(6, 68);
            numericUpDownPort.Maximum = new decimal(new[]
                                                        {
                                                            65535,
                                                            0,
                                                            0,
                                                            0
                                                        });
            numericUpDownPort.Minimum = new decimal(new[]
                                                        {
                                                            1,
                                                            0,
                                                            0,
                                                            0
                                                        });
            numericUpDownPort.Name = "numericUpDownPort";
            numericUpDownPort.Size = new Size(78, 20);
            numericUpDownPort.TabIndex = 5;
            numericUpDownPort.Value = new decimal(new[]
                                                      {
                                                          1,
                                                          0,
                                                          0,
                                                          0
                                                      });
            // 
            // labelPort
            // 
            labelPort.AutoSize = true;
            labelPort.Location = new Point(3, 48);
            labelPort.Name = "labelPort";
            labelPort.Size = new Size(26, 13);
            labelPort.TabIndex = 6;
            labelPort.Text = "Port";
            // 
            // checkBoxAuthentication
            // 
            checkBoxAuthentication.AutoSize = true;
            checkBoxAuthentication.Location = new Point(6, 93);
            checkBoxAuthentication.Name = "checkBoxAuthentication";
            checkBoxAuthentication.Size = new Size(202, 17);
            checkBoxAuthentication.TabIndex = 7;
            checkBoxAuthentication.Text = "Proxy Server Requires Authentication";
            checkBoxAuthentication.UseVisualStyleBackColor = true;
            checkBoxAuthentication.CheckedChanged += checkBoxAuthentication_CheckedChanged;
            // 
            // radioButtonManualyConfigure
            // 
            radioButtonManualyConfigure.AutoSize = true;
            radioButtonManualyConfigure.Location = new Point(29, 60);
            radioButtonManualyConfigure.Name = "radioButtonManualyConfigure";
            radioButtonManualyConfigure.Size = new Size(185, 17);
            radioButtonManualyConfigure.TabIndex = 2;
            radioButtonManualyConfigure.TabStop = true;
            radioButtonManualyConfigure.Text = "Manually Configure Proxy Settings";
            radioButtonManualyConfigure.UseVisualStyleBackColor = true;
            radioButtonManualyConfigure.CheckedChanged += radioButtonUseIESettings_CheckedChanged;
            // 
            // radioButtonUseIESettings
            // 
            radioButtonUseIESettings.AutoSize = true;
            radioButtonUseIESettings.Location = new Point(29, 36);
            radioButtonUseIESettings.Name = "radioButtonUseIESettings";
            radioButtonUseIESettings.Size = new Size(98, 17);
            radioButtonUseIESettings.TabIndex = 1;
            radioButtonUseIESettings.TabStop = true;
            radioButtonUseIESettings.Text = "Use IE Settings";
            radioButtonUseIESettings.UseVisualStyleBackColor = true;
            radioButtonUseIESettings.CheckedChanged += radioButtonUseIESettings_CheckedChanged;
            // 
            // checkBoxUseProxy
            // 
            checkBoxUseProxy.AutoSize = true;
            checkBoxUseProxy.Location = new Point(7, 13);
            checkBoxUseProxy.Name = "checkBoxUseProxy";
            checkBoxUseProxy.Size = new Size(74, 17);
            checkBoxUseProxy.TabIndex = 0;
            checkBoxUseProxy.Text = "Use Proxy";
            checkBoxUseProxy.UseVisualStyleBackColor = true;
            checkBoxUseProxy.CheckedChanged += checkBoxUseProxy_CheckedChanged;
            // 
            // panel1
            // 
            panel1.Controls.Add(buttonCancel);
            panel1.Controls.Add(buttonOK);
            panel1.Dock = DockStyle.Bottom;
            panel1.Location = new Point(0, 334);
            panel1.Name = "panel1";
            panel1.Size = new Size(805, 52);
            panel1.TabIndex = 1;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(713, 16);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(80, 22);
            buttonCancel.TabIndex = 1;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // buttonOK
            // 
            buttonOK.Location = new Point(626, 16);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(80, 22);
            buttonOK.TabIndex = 0;
            buttonOK.Text = "OK";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += buttonOK_Click;
            // 
            // statusStrip1
            // 
            statusStrip1.Items.AddRange(new ToolStripItem[]
                                            {
                                                toolStripStatusLabel1
                                            });
            statusStrip1.Location = new Point(0, 386);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Padding = new Padding(1, 0, 15, 0);
            statusStrip1.Size = new Size(805, 22);
            statusStrip1.TabIndex = 2;
            statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            toolStripStatusLabel1.Size = new Size(61, 17);
            toolStripStatusLabel1.Text = "Version 3.2";
            // 
            // SolterexSettingsDialog
            // 
            AutoScaleMode = AutoScaleMode.None;
            CancelButton = buttonCancel;
            ClientSize = new Size(805, 408);
            ControlBox = false;
            Controls.Add(tabControl1);
            Controls.Add(panel1);
            Controls.Add(statusStrip1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SolterexSettingsDialog";
            Text = "Solterex Settings";
            tabControl1.ResumeLayout(false);
            tabPage3.ResumeLayout(false);
            tabPage3.PerformLayout();
            groupBox4.ResumeLayout(false);
            groupBox4.PerformLayout();
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            groupBox3.ResumeLayout(false);
            groupBox3.PerformLayout();
            ((ISupportInitialize) numericUpDownCheckForNewMsgsMinutes).EndInit();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            tabPage1.ResumeLayout(false);
            ((ISupportInitialize) dataGridView1).EndInit();
            panel2.ResumeLayout(false);
            tabPage2.ResumeLayout(false);
            tabPageProxy.ResumeLayout(false);
            groupBoxProxy.ResumeLayout(false);
            groupBoxProxy.PerformLayout();
            panelProxySettings.ResumeLayout(false);
            panelProxySettings.PerformLayout();
            panelCredentials.ResumeLayout(false);
            panelCredentials.PerformLayout();
            ((ISupportInitialize) numericUpDownPort).EndInit();
            panel1.ResumeLayout(false);
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
