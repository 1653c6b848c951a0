/*
 * A modal form with one masked text box; OK and Cancel close it with their DialogResult, and the
 * caller reads InboxPassphrase afterwards.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelneVik.GUI
{
    /// <summary>
    ///   Asks for the inbox passphrase, to upgrade an account that still has one.
    /// </summary>
    public class InboxPassphraseDialog : Form
    {
        private Label labelPassphrase;
        private TextBox textBoxPassphrase;
        private Button buttonOK;
        private Button buttonCancel;

        public InboxPassphraseDialog()
        {
            InitializeComponent();
        }

        public string InboxPassphrase
        {
            // OK is never disabled, so this can be empty.
            get { return textBoxPassphrase.Text; }
        }

        private void InitializeComponent()
        {
            labelPassphrase = new Label();
            textBoxPassphrase = new TextBox();
            buttonOK = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            // 
            // labelPassphrase
            // 
            labelPassphrase.Location = new Point(12, 9);
            labelPassphrase.Name = "labelPassphrase";
            labelPassphrase.Size = new Size(360, 45);
            labelPassphrase.TabIndex = 0;
            labelPassphrase.Text = "Your account still uses an inbox passphrase. Enter it to confirm that the account is yours and to upgrade it.";
            // 
            // textBoxPassphrase
            // 
            textBoxPassphrase.Location = new Point(12, 57);
            textBoxPassphrase.Name = "textBoxPassphrase";
            textBoxPassphrase.Size = new Size(360, 20);
            textBoxPassphrase.TabIndex = 1;
            textBoxPassphrase.UseSystemPasswordChar = true;
            // 
            // buttonOK
            // 
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Location = new Point(206, 90);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(80, 23);
            buttonOK.TabIndex = 2;
            buttonOK.Text = "OK";
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(292, 90);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(80, 23);
            buttonCancel.TabIndex = 3;
            buttonCancel.Text = "Cancel";
            // 
            // InboxPassphraseDialog
            // 
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = new Size(384, 125);
            Controls.Add(labelPassphrase);
            Controls.Add(textBoxPassphrase);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "InboxPassphraseDialog";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Solterex Inbox Passphrase";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
