/*
 * Builds a fixed-size dialog with no maximize or minimize box, centred on its parent, that shows
 * the given version and build in one label above an OK button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Dashboard
{
	/// <summary>
	/// The Help ▸ About dialog: the Dashboard's version and build.
	/// </summary>
	public class About : Form
	{
		public About(string version, string build)
		{
			Text = "About Dashboard";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(300, 110);
			Label info = new Label { Name = "info", Text = "Dashboard\r\nVersion " + version + "\r\nBuild " + build, Location = new Point(12, 12), Size = new Size(276, 50) };
			// The button's DialogResult closes a form shown with ShowDialog when clicked, and as
			// the AcceptButton it is also clicked by Enter.
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(213, 72) };
			Controls.AddRange(new Control[] { info, ok });
			AcceptButton = ok;
		}
	}
}
