using System;
using System.Drawing;
using System.Windows.Forms;

namespace E2007Install
{
	/// <summary>A small modal dialog with labelled fields and OK and Cancel.</summary>
	public class FieldsDialog : Form
	{
		private int m_top = 12;

		protected FieldsDialog(string title)
		{
			Text = title;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(360, 60);
		}

		protected T Field<T>(string label, T control) where T : Control
		{
			Controls.Add(new Label { Text = label, Location = new Point(12, m_top + 3), AutoSize = true });
			control.Location = new Point(140, m_top);
			control.Width = 205;
			Controls.Add(control);
			m_top += 30;
			return control;
		}

		/// <summary>Adds OK and Cancel under the fields; OK closes only when accept allows it.</summary>
		protected void Buttons(Func<bool> accept)
		{
			Button ok = new Button { Name = "ok", Text = "OK", Location = new Point(190, m_top + 6) };
			Button cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(270, m_top + 6) };
			ok.Click += (s, e) => { if (accept()) DialogResult = DialogResult.OK; };
			Controls.AddRange(new Control[] { ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
			ClientSize = new Size(360, m_top + 40);
		}
	}

	/// <summary>Asks for an accepted domain and whether to look up its MX records.</summary>
	public class AddDomain : FieldsDialog
	{
		private readonly TextBox m_domain;
		private readonly CheckBox m_mx;

		public AddDomain(GlobalData data)
			: base("Add domain")
		{
			m_domain = Field("Domain:", new TextBox { Name = "textBoxDomain" });
			m_mx = Field("", new CheckBox { Name = "checkBoxMX", Text = "Look up its MX servers" });
			Buttons(() => Domain.Length > 0);
		}

		public string Domain { get { return m_domain.Text.Trim(); } }

		public bool ObtainMXRecord { get { return m_mx.Checked; } }
	}

	/// <summary>Asks for the IP address of a perimeter SMTP server.</summary>
	public class AddIPAddress : FieldsDialog
	{
		private readonly TextBox m_address;

		public AddIPAddress(GlobalData data)
			: base("Add IP address")
		{
			m_address = Field("IP address:", new TextBox { Name = "textBoxIPAddress" });
			System.Net.IPAddress parsed;
			Buttons(() => System.Net.IPAddress.TryParse(IPAddress, out parsed));
		}

		public string IPAddress { get { return m_address.Text.Trim(); } }
	}

	/// <summary>Edits the proxy settings it is given.</summary>
	public class ProxySettingsFrm : FieldsDialog
	{
		public ProxySettingsFrm(ProxySettings settings)
			: base("Proxy settings")
		{
			TextBox address = Field("Proxy server:", new TextBox { Name = "textBoxAddress", Text = settings.address });
			NumericUpDown port = Field("Port:", new NumericUpDown { Name = "numericPort", Maximum = 65535, Value = settings.port });
			ComboBox type = Field("Type:", new ComboBox { Name = "comboBoxType", DropDownStyle = ComboBoxStyle.DropDownList });
			type.Items.AddRange(new object[] { "HTTP", "SOCKS 4", "SOCKS 5" });
			type.SelectedIndex = Math.Min(Math.Max(settings.type, 0), 2);
			CheckBox credentials = Field("", new CheckBox { Name = "checkBoxCredentials", Text = "Log on with a user name", Checked = settings.use_credentials });
			TextBox user = Field("User name:", new TextBox { Name = "textBoxUser", Text = settings.username });
			TextBox password = Field("Password:", new TextBox { Name = "textBoxPassword", Text = settings.password, UseSystemPasswordChar = true });
			Buttons(() =>
			{
				settings.address = address.Text.Trim();
				settings.port = (int)port.Value;
				settings.type = type.SelectedIndex;
				settings.use_credentials = credentials.Checked;
				settings.username = user.Text;
				settings.password = password.Text;
				return true;
			});
		}
	}
}
