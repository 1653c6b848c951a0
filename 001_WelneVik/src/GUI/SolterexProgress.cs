/*
 * A progress dialog driven by a worker thread. Every update goes through OnUiThread, which runs it
 * directly on the UI thread or through a blocking Invoke from any other thread. The Cancel button
 * only sets Canceled and closes the dialog, so the worker has to poll the flag and stop on its
 * own. After SwitcToFinish the same button reads Close and no longer counts as a cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelneVik.GUI
{
    /// <summary>
    ///   Shows the progress of a protected send. Every member may be called from the upload thread.
    /// </summary>
    public class SolterexProgress : Form
    {
        private Label labelStatus;
        private ProgressBar progressBar;
        private Button buttonCancel;
        private bool finished;
        /// <summary>
        /// Last percentage sent to the bar, starting at 0 like the bar; it is kept on the worker
        /// side so that repeated values skip the Invoke.
        /// </summary>
        private int shownPercent;

        public SolterexProgress()
        {
            InitializeComponent();
        }

        /// <summary>
        ///   Set when the user clicks Cancel before the work is finished.
        /// </summary>
        public bool Canceled { get; private set; }

        public void SwitcToProgress()
        {
            OnUiThread(() =>
            {
                finished = false;
                progressBar.Visible = true;
                buttonCancel.Text = "Cancel";
            });
        }

        /// <summary>
        ///   Goes to the UI thread only when the shown percentage changes.
        /// </summary>
        public void UpdateProgress(long done, long total)
        {
            // Example: done 150 of a total of 600 gives 15000 / 600 = 25. A total of 0 gives 0,
            // and a done value beyond the total is clamped to 100.
            int percent = total > 0 ? (int) Math.Min(100, Math.Max(0, done * 100 / total)) : 0;
            if (percent == shownPercent)
                return;
            shownPercent = percent;
            OnUiThread(() => progressBar.Value = percent);
        }

        public void SetStatusString(string status)
        {
            OnUiThread(() => labelStatus.Text = status);
        }

        /// <summary>
        ///   The work is over: the button becomes Close and the dialog stays open for the last status.
        /// </summary>
        public void SwitcToFinish()
        {
            OnUiThread(() =>
            {
                finished = true;
                buttonCancel.Text = "Close";
            });
        }

        private void OnUiThread(Action action)
        {
            // Calls made after the form is disposed are dropped without error.
            if (IsDisposed)
                return;
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            if (!finished)
                Canceled = true;
            Close();
        }

        private void InitializeComponent()
        {
            labelStatus = new Label();
            progressBar = new ProgressBar();
            buttonCancel = new Button();
            SuspendLayout();
            // 
            // labelStatus
            // 
            labelStatus.Location = new Point(12, 9);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new Size(400, 60);
            labelStatus.TabIndex = 0;
            // 
            // progressBar
            // 
            progressBar.Location = new Point(12, 75);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(400, 20);
            progressBar.TabIndex = 1;
            // 
            // buttonCancel
            // 
            buttonCancel.Location = new Point(332, 105);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(80, 23);
            buttonCancel.TabIndex = 2;
            buttonCancel.Text = "Cancel";
            buttonCancel.Click += buttonCancel_Click;
            // 
            // SolterexProgress
            // 
            ClientSize = new Size(424, 140);
            Controls.Add(labelStatus);
            Controls.Add(progressBar);
            Controls.Add(buttonCancel);
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "SolterexProgress";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Solterex";
            ResumeLayout(false);
        }
    }
}
