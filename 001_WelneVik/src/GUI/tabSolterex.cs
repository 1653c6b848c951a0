/*
 * Settings page for the account's username and masked password. UpdateUI copies the values from
 * the add-in module's Settings into the text boxes, and Save copies them back, in memory only.
 */
using System.Drawing;
using System.Windows.Forms;
using AddinExpress.MSO;

namespace WelneVik.GUI
{
    /// <summary>
    ///   The Solterex account's username and password on the settings dialog.
    /// </summary>
    public class tabSolterex : UserControl
    {
        private Label labelUsername;
        private TextBox textBoxUsername;
        private Label labelPassword;
        private TextBox textBoxPassword;

        public tabSolterex()
        {
            InitializeComponent();
        }

        public string Username
        {
            get { return textBoxUsername.Text; }
        }

        public string Password
        {
            get { return textBoxPassword.Text; }
        }

        public void UpdateUI()
        {
            // Needs the loaded module: Settings is null until the module's startup handler has
            // run.
            var settings = ((AddinModule) ADXAddinModule.CurrentInstance).Settings;
            textBoxUsername.Text = settings.SolterexUsername;
            textBoxPassword.Text = settings.SolterexPassword;
        }

        public void Save()
        {
            // Nothing reaches disk here; the values are written when Settings.Save runs, as
            // AddinModule.ShowSettings does after the dialog returns OK.
            var settings = ((AddinModule) ADXAddinModule.CurrentInstance).Settings;
            settings.SolterexUsername = textBoxUsername.Text;
            settings.SolterexPassword = textBoxPassword.Text;
        }

        private void InitializeComponent()
        {
            labelUsername = new Label();
            textBoxUsername = new TextBox();
            labelPassword = new Label();
            textBoxPassword = new TextBox();
            SuspendLayout();
            // 
            // labelUsername
            // 
            labelUsername.AutoSize = true;
            labelUsername.Location = new Point(12, 15);
            labelUsername.Name = "labelUsername";
            labelUsername.TabIndex = 0;
            labelUsername.Text = "Username";
            // 
            // textBoxUsername
            // 
            textBoxUsername.Location = new Point(15, 35);
            textBoxUsername.Name = "textBoxUsername";
            textBoxUsername.Size = new Size(260, 20);
            textBoxUsername.TabIndex = 1;
            // 
            // labelPassword
            // 
            labelPassword.AutoSize = true;
            labelPassword.Location = new Point(12, 65);
            labelPassword.Name = "labelPassword";
            labelPassword.TabIndex = 2;
            labelPassword.Text = "Password";
            // 
            // textBoxPassword
            // 
            textBoxPassword.Location = new Point(15, 85);
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.Size = new Size(260, 20);
            textBoxPassword.TabIndex = 3;
            textBoxPassword.UseSystemPasswordChar = true;
            // 
            // tabSolterex
            // 
            Controls.Add(labelUsername);
            Controls.Add(textBoxUsername);
            Controls.Add(labelPassword);
            Controls.Add(textBoxPassword);
            Name = "tabSolterex";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
