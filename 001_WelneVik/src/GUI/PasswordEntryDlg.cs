/*
 * A modal form with a masked password box and an invite check box. OK stays disabled while the box
 * is empty and the check box is clear, and the caller reads Password and Invite after it closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelneVik.GUI
{
    /// <summary>
    ///   Asks for the password that recipients who are not messaging users need to open a message.
    /// </summary>
    public class PasswordEntryDlg : Form
    {
        private Label labelPassword;
        private TextBox textBoxPassword;
        private CheckBox checkBoxInvite;
        private Button buttonOK;
        private Button buttonCancel;

        public PasswordEntryDlg()
        {
            InitializeComponent();
            // Runs once here so OK starts disabled on the empty box; after that, both controls'
            // change events call it.
            UpdateOK();
        }

        public string Password
        {
            get { return textBoxPassword.Text; }
        }

        public bool Invite
        {
            get { return checkBoxInvite.Checked; }
        }

        /// <summary>
        /// Both changes fire their change events, so OK always ends up disabled again.
        /// </summary>
        public void Clear()
        {
            textBoxPassword.Text = string.Empty;
            checkBoxInvite.Checked = false;
        }

        /// <summary>
        ///   A remembered password must not be empty (the settings grid's rule), unless the recipients are invited.
        /// </summary>
        private void UpdateOK()
        {
            buttonOK.Enabled = textBoxPassword.Text.Length > 0 || checkBoxInvite.Checked;
        }

        private void InitializeComponent()
        {
            labelPassword = new Label();
            textBoxPassword = new TextBox();
            checkBoxInvite = new CheckBox();
            buttonOK = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            // 
            // labelPassword
            // 
            labelPassword.Location = new Point(12, 9);
            labelPassword.Name = "labelPassword";
            labelPassword.Size = new Size(360, 30);
            labelPassword.TabIndex = 0;
            labelPassword.Text = "Enter the password that the recipients will need to open this message.";
            // 
            // textBoxPassword
            // 
            textBoxPassword.Location = new Point(12, 42);
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.Size = new Size(360, 20);
            textBoxPassword.TabIndex = 1;
            textBoxPassword.UseSystemPasswordChar = true;
            textBoxPassword.TextChanged += (sender, e) => UpdateOK();
            // 
            // checkBoxInvite
            // 
            checkBoxInvite.Location = new Point(12, 70);
            checkBoxInvite.Name = "checkBoxInvite";
            checkBoxInvite.Size = new Size(360, 32);
            checkBoxInvite.TabIndex = 2;
            checkBoxInvite.Text = "Invite the recipients to Solterex (the password is not remembered)";
            checkBoxInvite.CheckedChanged += (sender, e) => UpdateOK();
            // 
            // buttonOK
            // 
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Location = new Point(206, 112);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(80, 23);
            buttonOK.TabIndex = 3;
            buttonOK.Text = "OK";
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(292, 112);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(80, 23);
            buttonCancel.TabIndex = 4;
            buttonCancel.Text = "Cancel";
            // 
            // PasswordEntryDlg
            // 
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = new Size(384, 147);
            Controls.Add(labelPassword);
            Controls.Add(textBoxPassword);
            Controls.Add(checkBoxInvite);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "PasswordEntryDlg";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Solterex Password";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
