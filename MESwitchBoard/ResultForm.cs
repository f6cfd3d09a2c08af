using System;
using System.Drawing;
using System.Windows.Forms;

namespace MESwitchBoard
{
    /// <summary>
    /// Shows the progress of one SwitchBoard operation: the current step, a progress bar and the
    /// messages of the steps that failed. It starts the operation's worker thread once shown; the
    /// worker reports through the public methods, which run on the UI thread. Close is enabled
    /// when the operation has ended.
    /// </summary>
    public class ResultForm : Form
    {
        private readonly Operations m_operations;
        private readonly Label m_text = new Label { Name = "text", Dock = DockStyle.Top, Height = 48 };
        private readonly ProgressBar m_progress = new ProgressBar { Name = "progress", Dock = DockStyle.Top, Maximum = 40, Step = 1 };
        private readonly ListBox m_messages = new ListBox { Name = "messages", Dock = DockStyle.Fill, HorizontalScrollbar = true };
        private readonly Button m_close = new Button { Name = "close", Text = "Close", Dock = DockStyle.Bottom, Enabled = false, DialogResult = DialogResult.OK };

        public ResultForm(Operations operations)
        {
            m_operations = operations;
            Text = new System.ComponentModel.ComponentResourceManager(typeof(MESwitchBoard.Properties.Resources)).GetString("MSG_Caption");
            ClientSize = new Size(520, 260);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Controls.AddRange(new Control[] { m_messages, m_progress, m_text, m_close });
            AcceptButton = m_close;
            // Closing is refused while the worker still reports here.
            FormClosing += (s, e) => e.Cancel = !m_close.Enabled;
            Shown += (s, e) => m_operations.LaunchWorkerThread();
        }

        private void OnUiThread(MethodInvoker action)
        {
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        public void SetText(string text)
        {
            OnUiThread(() => m_text.Text = text.Replace("%me%", "ME").Replace("%exch%", "Exchange"));
        }

        public void ShowMessage(string text, string caption)
        {
            OnUiThread(() => m_messages.Items.Add(caption + ": " + text));
        }

        public void AddProgress()
        {
            OnUiThread(() => m_progress.Value = Math.Min(m_progress.Value + m_progress.Step, m_progress.Maximum));
        }

        public void SetProgressToMaximum()
        {
            OnUiThread(() => { m_progress.Value = m_progress.Maximum; m_close.Enabled = true; });
        }

        /// <summary>The operation stopped part-way.</summary>
        public void CloseProgress()
        {
            OnUiThread(() => { m_progress.Value = 0; m_close.Enabled = true; });
        }
    }
}
