// Stand-in for the public Wizard.UI WinForms framework: a sheet that shows one page at a time
// with Back, Next, Finish and Cancel. Next and Back raise the page's WizardNext or WizardBack with
// the neighbouring page's name as NewPage, then show the page NewPage names unless the handler
// cancels; Finish raises WizardFinish and closes; Cancel and closing ask QueryCancel. A page sets
// which buttons it allows; a button's PerformClick raises Click only while it is enabled.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Wizard.UI
{
	[Flags]
	public enum WizardButtons
	{
		None = 0,
		Back = 1,
		Next = 2,
		Finish = 4
	}

	public class WizardPageEventArgs : CancelEventArgs
	{
		/// <summary>The name of the page to go to.</summary>
		public string NewPage { get; set; }
	}

	public delegate void WizardPageEventHandler( object sender, WizardPageEventArgs e );

	/// <summary>A button whose PerformClick raises Click only while it is enabled.</summary>
	public class WizardButton : Button
	{
		public new void PerformClick()
		{
			if( Enabled )
				OnClick( EventArgs.Empty );
		}
	}

	public class WizardPage : UserControl
	{
		public event CancelEventHandler SetActive;
		public event CancelEventHandler QueryCancel;
		public event CancelEventHandler WizardFinish;
		public event WizardPageEventHandler WizardNext;
		public event WizardPageEventHandler WizardBack;

		protected void SetWizardButtons( WizardButtons buttons )
		{
			WizardSheet sheet = ParentForm as WizardSheet;
			if( sheet == null )
				return;
			if( sheet.InvokeRequired )
				sheet.Invoke( new MethodInvoker( () => sheet.SetButtons( buttons ) ) );
			else
				sheet.SetButtons( buttons );
		}

		internal void RaiseSetActive( CancelEventArgs e )
		{
			SetActive?.Invoke( this, e );
		}

		internal void RaiseQueryCancel( CancelEventArgs e )
		{
			QueryCancel?.Invoke( this, e );
		}

		internal void RaiseWizardFinish( CancelEventArgs e )
		{
			WizardFinish?.Invoke( this, e );
		}

		internal void RaiseWizardNext( WizardPageEventArgs e )
		{
			WizardNext?.Invoke( this, e );
		}

		internal void RaiseWizardBack( WizardPageEventArgs e )
		{
			WizardBack?.Invoke( this, e );
		}
	}

	public class WizardBanner : UserControl
	{
		private readonly Label m_title = new Label { Dock = DockStyle.Top, Height = 22, Font = new Font( SystemFonts.DefaultFont, FontStyle.Bold ) };
		private readonly Label m_subtitle = new Label { Dock = DockStyle.Fill };

		public WizardBanner()
		{
			Height = 60;
			BackColor = Color.White;
			Padding = new Padding( 12, 8, 12, 4 );
			Controls.AddRange( new Control[] { m_subtitle, m_title } );
		}

		public string Title
		{
			get { return m_title.Text; }
			set { m_title.Text = value; }
		}

		public string Subtitle
		{
			get { return m_subtitle.Text; }
			set { m_subtitle.Text = value; }
		}
	}

	public class WizardSidebar : UserControl
	{
		private readonly PictureBox m_picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.StretchImage };

		public WizardSidebar()
		{
			Width = 164;
			Controls.Add( m_picture );
		}

		public Image SidebarGraphic
		{
			get { return m_picture.Image; }
			set { m_picture.Image = value; }
		}
	}

	/// <summary>A page under a banner with its title and subtitle.</summary>
	public class InternalWizardPage : WizardPage
	{
		protected WizardBanner wizardBanner1 = new WizardBanner { Name = "wizardBanner1", Dock = DockStyle.Top };
		protected Panel panel1 = new Panel { Name = "panel1", Dock = DockStyle.Fill };

		public InternalWizardPage()
		{
			Controls.Add( panel1 );
			Controls.Add( wizardBanner1 );
		}
	}

	/// <summary>A welcome or completion page beside a sidebar picture.</summary>
	public class ExternalWizardPage : WizardPage
	{
		protected WizardSidebar wizardSidebar1 = new WizardSidebar { Name = "wizardSidebar1", Dock = DockStyle.Left };

		public ExternalWizardPage()
		{
			Controls.Add( wizardSidebar1 );
		}
	}

	public class WizardSheet : Form
	{
		private readonly Panel m_pages = new Panel { Dock = DockStyle.Fill };
		private readonly FlowLayoutPanel m_buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding( 6 ) };
		private int m_current = -1;
		private bool m_finished;

		public List<WizardPage> Pages { get; } = new List<WizardPage>();
		public WizardButton BackButton { get; } = new WizardButton { Name = "backButton", Text = "< Back" };
		public WizardButton NextButton { get; } = new WizardButton { Name = "nextButton", Text = "Next >" };
		public WizardButton FinishButton { get; } = new WizardButton { Name = "finishButton", Text = "Finish" };
		public new WizardButton CancelButton { get; } = new WizardButton { Name = "cancelButton", Text = "Cancel" };

		public WizardSheet()
		{
			ClientSize = new Size( 500, 400 );
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			m_buttons.Controls.AddRange( new Control[] { CancelButton, FinishButton, NextButton, BackButton } );
			Controls.Add( m_pages );
			Controls.Add( m_buttons );
			BackButton.Click += ( s, e ) => Move( false );
			NextButton.Click += ( s, e ) => Move( true );
			FinishButton.Click += ( s, e ) => Finish();
			CancelButton.Click += ( s, e ) => Close();
		}

		public WizardPage CurrentPage
		{
			get { return m_current < 0 ? null : Pages[ m_current ]; }
		}

		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );
			foreach( WizardPage page in Pages )
			{
				page.Dock = DockStyle.Fill;
				page.Visible = false;
				m_pages.Controls.Add( page );
			}
			if( Pages.Count > 0 )
				Activate( 0 );
		}

		internal void SetButtons( WizardButtons buttons )
		{
			BackButton.Enabled = ( buttons & WizardButtons.Back ) != 0;
			NextButton.Enabled = ( buttons & WizardButtons.Next ) != 0;
			FinishButton.Enabled = ( buttons & WizardButtons.Finish ) != 0 || m_current == Pages.Count - 1;
			NextButton.Visible = !FinishButton.Enabled;
			FinishButton.Visible = FinishButton.Enabled;
		}

		private void Activate( int index )
		{
			if( index == m_current || index < 0 || index >= Pages.Count )
				return;
			if( m_current >= 0 )
				Pages[ m_current ].Visible = false;
			m_current = index;
			SetButtons( ( index > 0 ? WizardButtons.Back : WizardButtons.None ) | ( index < Pages.Count - 1 ? WizardButtons.Next : WizardButtons.Finish ) );
			// The page is set up before it is shown: showing it runs the message loop, and so what
			// other threads have invoked, until the window is mapped.
			Pages[ index ].RaiseSetActive( new CancelEventArgs() );
			Pages[ index ].Visible = true;
		}

		private void Move( bool forward )
		{
			int target = m_current + ( forward ? 1 : -1 );
			if( target < 0 || target >= Pages.Count )
				return;
			WizardPageEventArgs e = new WizardPageEventArgs { NewPage = Pages[ target ].Name };
			if( forward )
				CurrentPage.RaiseWizardNext( e );
			else
				CurrentPage.RaiseWizardBack( e );
			if( !e.Cancel )
				Activate( Pages.FindIndex( p => p.Name == e.NewPage ) );
		}

		private void Finish()
		{
			CancelEventArgs e = new CancelEventArgs();
			CurrentPage.RaiseWizardFinish( e );
			if( e.Cancel )
				return;
			m_finished = true;
			DialogResult = DialogResult.OK;
			Close();
		}

		protected override void OnFormClosing( FormClosingEventArgs e )
		{
			if( !m_finished && CurrentPage != null )
			{
				CancelEventArgs query = new CancelEventArgs();
				CurrentPage.RaiseQueryCancel( query );
				e.Cancel = query.Cancel;
			}
			base.OnFormClosing( e );
		}
	}
}
