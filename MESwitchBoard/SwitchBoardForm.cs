using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MESwitchBoard
{
    /// <summary>
    /// The SwitchBoard: switches the product's processing of Exchange mail, clears the debug
    /// logs, switches debug logging and the keeping of e-mail copies. Each change asks first
    /// whether the services may be restarted, then runs as an Operations with its ResultForm.
    /// </summary>
    public class SwitchBoardForm : Form
    {
        private readonly Helpers m_help;
        private readonly OptionsInfo m_opt = new OptionsInfo();
        private readonly ComponentResourceManager m_resources = new ComponentResourceManager(typeof(MESwitchBoard.Properties.Resources));
        private readonly FlowLayoutPanel m_panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8), AutoScroll = true };

        public SwitchBoardForm(Helpers help)
        {
            m_help = help;
            // Exchange 2007 or later selects the E2K7 restart warning and the product config file
            // as the source of the copy setting.
            bool bE2K7 = help.ExchangeInstalled >= MSExchangeInstalled.Exchange2007;
            Text = m_resources.GetString("MSG_Caption_MESwitchboard");
            ClientSize = new Size(460, 360);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Controls.Add(m_panel);

            string sExchangeRestart = m_resources.GetString("MSG_Continue").Replace("<%restartsvc%>", m_resources.GetString(bE2K7 ? "DL_WarnRestartSvc_E2K7" : "DL_WarnRestartSvc_E2K3"));
            string sAllRestart = m_resources.GetString("MSG_RestartSvc").Replace("%me%", "ME").Replace("%exch%", "Exchange");

            // E-mail processing is always shown as Enabled at start, whatever its actual state.
            AddOption("processing", "E-mail processing by ME", null, "Enabled", "Disabled", true, sExchangeRestart, (o, on) => o.EnableMEProcessing = on);
            AddOption("debug", "Debug logging", "Debug logs: " + help.DebugFolder, "On", "Off",
                help.GetRegistryEntry("Config", "Debug") == "1", sAllRestart, (o, on) => o.EnableDebugLogging = on);
            Button clearLogs = new Button { Name = "clearLogs", Text = "Clear debug logs", AutoSize = true };
            clearLogs.Click += (s, e) => Run(o => o.ClearDebugLogs = 1, sAllRestart);
            m_panel.Controls.Add(clearLogs);
            // A stored value of "1" means on. Any other value, or none, shows Off.
            AddOption("copy", "Keep a copy of each e-mail", "Copies: " + help.BackupCopiesFolder, "On", "Off",
                (bE2K7 ? help.GetProductConfigFileValue("SourceArchives") : help.GetRegistryEntry("Config", "SinkMailArchive")) == "1",
                sAllRestart, (o, on) => o.KeepEmailCopy = on);
        }

        /// <summary>
        /// A group with an on and an off choice, showing the current state, and a button that
        /// applies the choice.
        /// </summary>
        private void AddOption(string sName, string sTitle, string sInfo, string sOn, string sOff, bool bIsOn, string sConfirm, Action<OptionsInfo, int> set)
        {
            // The group is taller when an info line is shown, since that label sits at y = 72.
            GroupBox group = new GroupBox { Name = sName, Text = sTitle, Size = new Size(430, sInfo == null ? 80 : 100) };
            RadioButton on = new RadioButton { Name = sName + "On", Text = sOn, Checked = bIsOn, Location = new Point(12, 22), AutoSize = true };
            RadioButton off = new RadioButton { Name = sName + "Off", Text = sOff, Checked = !bIsOn, Location = new Point(12, 46), AutoSize = true };
            Button apply = new Button { Name = sName + "Apply", Text = "Apply", Location = new Point(340, 30) };
            // The radio button is read when Apply is clicked, so the choice sent is the one
            // selected then: 1 for on, 0 for off.
            apply.Click += (s, e) => Run(o => set(o, on.Checked ? 1 : 0), sConfirm);
            group.Controls.AddRange(new Control[] { on, off, apply });
            if (sInfo != null)
                group.Controls.Add(new Label { Text = sInfo, Location = new Point(12, 72), AutoSize = true });
            m_panel.Controls.Add(group);
        }

        private void Run(Action<OptionsInfo> set, string sConfirm)
        {
            // m_opt is shared by every option. Resetting it first makes sure only this one change
            // is carried.
            m_opt.ResetValues();
            set(m_opt);
            // Answering No changes nothing.
            if (MessageBox.Show(this, sConfirm, m_resources.GetString("MSG_Caption"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                new Operations(m_opt, m_help);
        }
    }
}
