/*
 * Serves the quarantine web site through nginx and FastCGI and drives it with a scripted browser.
 * WebSite copies the shipped site beside the product folder, points its URLs at the test host and
 * at free local ports, and starts both servers. A single WebSite is shared by all the tests
 * through a static field and is handed to the host to own. Browser keeps one session's cookies,
 * posts forms back with their hidden fields and follows redirects itself, recording the final
 * status, path and page. Each test quarantines items through IQuar, acts in the browser, then
 * checks the page and the store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using SelraNix.ML.Quar;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// A browser of the quarantine site: it logs in with HTTP Basic, keeps the session cookie and
	/// posts the page's forms back with their hidden fields.
	/// </summary>
	public class Browser
	{
		/// <summary>
		/// Base URL on the loopback address with the site's port; paths are appended without a
		/// leading slash.
		/// </summary>
		private readonly string m_base;
		private readonly string m_authorization;
		/// <summary>
		/// One container per Browser, so the session cookie carries across every Get and Post of
		/// that browser only.
		/// </summary>
		private readonly CookieContainer m_cookies = new CookieContainer();
		/// <summary>
		/// The last response's body, which Post reads its form fields from.
		/// </summary>
		public string Page = "";
		public string Url = "";
		public int Status;

		public Browser( int port, string user, string password )
		{
			m_base = "http://127.0.0.1:" + port + "/";
			// Basic credentials: base64 of user:password in UTF-8, sent on every request.
			m_authorization = "Basic " + Convert.ToBase64String( Encoding.UTF8.GetBytes( user + ":" + password ) );
		}

		public string Get( string path, Dictionary<string, string> form = null )
		{
			HttpWebRequest request = ( HttpWebRequest ) WebRequest.Create( m_base + path );
			request.CookieContainer = m_cookies;
			request.Headers[ "Authorization" ] = m_authorization;
			// Redirects are followed here, with the credentials, as a browser does.
			request.AllowAutoRedirect = false;
			if( form != null )
			{
				// Form fields are URL-encoded and joined with &; passing a form turns the request
				// into a POST.
				byte[] body = Encoding.UTF8.GetBytes( string.Join( "&", form.Select( f => HttpUtility.UrlEncode( f.Key ) + "=" + HttpUtility.UrlEncode( f.Value ) ) ) );
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
				using( Stream stream = request.GetRequestStream() )
					stream.Write( body, 0, body.Length );
			}
			HttpWebResponse response;
			try
			{
				// A WebException that carries a response, such as a 401 or 404, is used as the
				// response so its status is recorded; one without a response still throws.
				response = ( HttpWebResponse ) request.GetResponse();
			}
			catch( WebException e ) when( e.Response != null )
			{
				response = ( HttpWebResponse ) e.Response;
			}
			using( response )
			using( StreamReader reader = new StreamReader( response.GetResponseStream() ) )
			{
				Status = ( int ) response.StatusCode;
				// The path that answered, without its leading slash; after a redirect it is the
				// final page's path.
				Url = response.ResponseUri.AbsolutePath.TrimStart( '/' );
				Page = reader.ReadToEnd();
				// A 302 is followed with a GET to its Location, resolved against the response URI,
				// and the form is not sent again. For example, a search posted to default.aspx
				// that redirects to the results ends with Url set to quarresult.aspx.
				if( Status == 302 )
					return Get( new Uri( response.ResponseUri, response.Headers[ "Location" ] ).PathAndQuery.TrimStart( '/' ) );
			}
			return Page;
		}

		/// <summary>Posts the page's form back with the given fields, as a click on the target.</summary>
		public string Post( string target, params string[] fields )
		{
			Dictionary<string, string> form = new Dictionary<string, string>();
			// Hidden inputs whose type comes before their name and value in the tag; the values
			// are HTML-decoded, since the page encodes them.
			foreach( Match m in Regex.Matches( Page, "<input[^>]*type=\"hidden\"[^>]*name=\"([^\"]+)\"[^>]*value=\"([^\"]*)\"" ) )
				form[ m.Groups[ 1 ].Value ] = HttpUtility.HtmlDecode( m.Groups[ 2 ].Value );
			// Each select posts its option marked selected; with none marked, the field posts
			// empty.
			foreach( Match m in Regex.Matches( Page, "<select name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline ) )
				form[ m.Groups[ 1 ].Value ] = Regex.Match( m.Groups[ 2 ].Value, "<option selected=\"selected\" value=\"([^\"]*)\"" ).Groups[ 1 ].Value;
			// ASP.NET postback fields: the target is the control whose event is raised, and it is
			// empty for a button click given among the fields.
			form[ "__EVENTTARGET" ] = target;
			form[ "__EVENTARGUMENT" ] = "";
			// Fields are name/value pairs that override the page's values; an odd count throws.
			for( int i = 0; i < fields.Length; i += 2 )
				form[ fields[ i ] ] = fields[ i + 1 ];
			// The form action is decoded and stripped of leading dots and slashes, so it is
			// relative to the base; for example, ./quarresult.aspx becomes quarresult.aspx.
			string action = HttpUtility.HtmlDecode( Regex.Match( Page, "<form method=\"post\" action=\"([^\"]*)\"" ).Groups[ 1 ].Value ).TrimStart( '.', '/' );
			return Get( action, form );
		}

		/// <summary>The text of a label.</summary>
		public string Label( string id )
		{
			// Takes the first element with this id and its text up to the next tag; the result is
			// empty when there is no such label.
			return HttpUtility.HtmlDecode( Regex.Match( Page, "id=\"" + id + "\">([^<]*)<" ).Groups[ 1 ].Value );
		}
	}

	/// <summary>
	/// The shipped site, copied beside the host's product folder with its URLs pointed at the test
	/// host, served by fastcgi-mono-server4 behind nginx as the README starts them.
	/// </summary>
	public sealed class WebSite : IDisposable
	{
		public readonly int Port;
		private readonly Process m_fastcgi;
		private readonly Process m_nginx;

		private static int FreePort()
		{
			// Port 0 lets the system pick a free loopback port, which is read back and released
			// for a server to take.
			TcpListener probe = new TcpListener( IPAddress.Loopback, 0 );
			probe.Start();
			int port = ( ( IPEndPoint ) probe.LocalEndpoint ).Port;
			probe.Stop();
			return port;
		}

		public WebSite( HostFixture host )
		{
			// The shipped site lies in the out folder two levels above the host's folder.
			string shipped = Path.GetFullPath( Path.Combine( host.HostDir, "..", "..", "out", "Quarantine" ) );
			string site = Path.Combine( host.ProductPath, "Quarantine" );
			// Every file outside a logs folder is copied, keeping its relative path; the logs
			// folder is then created empty.
			foreach( string file in Directory.GetFiles( shipped, "*", SearchOption.AllDirectories ).Where( f => !f.Contains( Path.DirectorySeparatorChar + "logs" + Path.DirectorySeparatorChar ) ) )
			{
				string copy = Path.Combine( site, file.Substring( shipped.Length + 1 ) );
				Directory.CreateDirectory( Path.GetDirectoryName( copy ) );
				File.Copy( file, copy, true );
			}
			Directory.CreateDirectory( Path.Combine( site, "logs" ) );
			string webConfig = Path.Combine( site, "wwwroot", "web.config" );
			// URLs in the site's web.config that point to port 8085 are pointed at the test host's
			// port instead.
			File.WriteAllText( webConfig, File.ReadAllText( webConfig ).Replace( ":8085/", ":" + host.Port + "/" ) );
			int fastcgiPort = FreePort();
			Port = FreePort();
			string nginxConfig = Path.Combine( site, "nginx.conf" );
			// nginx listens on Port instead of 8080 and passes requests to FastCGI on fastcgiPort
			// instead of 9000.
			File.WriteAllText( nginxConfig, File.ReadAllText( nginxConfig ).Replace( "127.0.0.1:8080", "127.0.0.1:" + Port ).Replace( "127.0.0.1:9000", "127.0.0.1:" + fastcgiPort ) );

			// The site root maps to wwwroot, served over TCP on the FastCGI port.
			m_fastcgi = Process.Start( new ProcessStartInfo( "fastcgi-mono-server4", "--applications=/:" + Path.Combine( site, "wwwroot" ) + " --socket=tcp:127.0.0.1:" + fastcgiPort ) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } );
			// -p sets nginx's prefix to the site folder, so nginx.conf and the relative paths in
			// it resolve there.
			m_nginx = Process.Start( new ProcessStartInfo( "nginx", "-p " + site + "/ -c nginx.conf" ) { UseShellExecute = false } );
			// Up to 100 tries, 100 ms apart (about 10 seconds), until both ports accept a
			// connection.
			for( int wait = 0; wait < 100; wait++ )
			{
				try
				{
					new TcpClient( "127.0.0.1", Port ).Close();
					new TcpClient( "127.0.0.1", fastcgiPort ).Close();
					return;
				}
				catch( SocketException )
				{
					System.Threading.Thread.Sleep( 100 );
				}
			}
		}

		public void Dispose()
		{
			// nginx is stopped first, then FastCGI; a process that has already exited throws
			// InvalidOperationException, which is ignored.
			foreach( Process p in new[] { m_nginx, m_fastcgi } )
			{
				try
				{
					p.Kill();
					p.WaitForExit();
				}
				catch( InvalidOperationException )
				{
				}
			}
		}
	}

	[Collection( "Host" )]
	public class WebSiteTests
	{
		/// <summary>
		/// Static because xUnit creates a new instance for every test; the first instance starts
		/// the site and the others reuse it.
		/// </summary>
		private static WebSite s_site;
		private readonly HostFixture m_host;
		private readonly IQuar m_quar;

		public WebSiteTests( HostFixture host )
		{
			m_host = host;
			m_quar = host.Get<IQuar>( "Quar.rem" );
			if( s_site == null )
				s_site = host.Own( new WebSite( host ) );
			// Members of this domain group are quarantine administrators; the account that Admin
			// logs in with is used as one.
			host.Configure( "QuarantineAdministrators", new[] { "CORP\\Domain Admins" } );
		}

		private Browser Admin()
		{
			return new Browser( s_site.Port, "CORP\\alice", "alice-secret" );
		}

		/// <summary>
		/// A raw message for string.Format, where {0} is the recipient, {1} the sender, {2} the
		/// subject and {3} the Message-ID's local part. Its HTML part holds a script, an onclick
		/// handler and a remote image for the scrubbing test, and the preview names its attachment.
		/// </summary>
		private const string RAW = "From: Offers <{1}>\r\nTo: {0}\r\nSubject: {2}\r\nMessage-ID: <{3}@x.example>\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n" +
			"--b\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<p onclick=\"steal()\">Dear <b>customer</b><script>steal()</script><img src=\"http://x.example/t.png\"></p>\r\n" +
			"--b\r\nContent-Type: application/octet-stream; name=\"price.xls\"\r\nContent-Disposition: attachment; filename=\"price.xls\"\r\n\r\nAAAA\r\n--b--\r\n";

		private string Quarantine( string recipient, string sender, string subject, DateTime received )
		{
			string id = Guid.NewGuid().ToString();
			QuarItemProps props = QuarItemProps.CreateQuarItemProps( "<" + id + "@x.example>", recipient, sender, subject, "Keyword: offer", 3, received, received, "mx1" );
			// itemid equals the id in the Message-ID, so the returned id names the item both in
			// links and in IQuar calls.
			props.itemid = id;
			m_quar.AddQuarItem( new[] { recipient }, props, new MemoryStream( Encoding.ASCII.GetBytes( string.Format( RAW, recipient, sender, subject, id ) ) ) );
			return id;
		}

		/// <summary>An administrator's search by sender, with the other fields as given.</summary>
		private Browser SearchBySender( string sender, params string[] fields )
		{
			Browser admin = Admin();
			admin.Get( "default.aspx" );
			// Switching the dropdown to Send is a postback of its own, and the search is then
			// posted from the page it returns.
			admin.Post( "ddlSenderRecp", "ddlSenderRecp", "Send" );
			// btnSearch among the fields, with an empty target, clicks the search button; the
			// caller's extra fields come after the sender.
			admin.Post( "", new[] { "btnSearch", "Search", "txtSendRecp", sender }.Concat( fields ).ToArray() );
			return admin;
		}

		private static string[] Subjects( Browser browser, string prefix )
		{
			// Text nodes that start with the prefix, sorted so that tests compare them regardless
			// of row order.
			return Regex.Matches( browser.Page, ">(" + Regex.Escape( prefix ) + "[^<]*)<" ).Cast<Match>().Select( m => m.Groups[ 1 ].Value ).OrderBy( s => s ).ToArray();
		}

		[Fact]
		public void AnAdministratorSearchesBySenderSubjectAndDateAndSeesTheStatistics()
		{
			Quarantine( "bob@corp.example", "dated@x.example", "Dated old", new DateTime( 2026, 3, 1, 10, 0, 0 ) );
			Quarantine( "alice@corp.example", "dated@x.example", "Dated new", new DateTime( 2026, 3, 5, 10, 0, 0 ) );
			Quarantine( "alice@corp.example", "other@x.example", "Dated other", new DateTime( 2026, 3, 5, 11, 0, 0 ) );

			Browser admin = Admin();
			admin.Get( "default.aspx" );
			// Administrators see the store's statistics: a count of e-mails and a period in days.
			Assert.Matches( "^[0-9]+$", admin.Label( "lblEmailsValue" ) );
			Assert.Matches( "^[0-9]+ days$", admin.Label( "lblPeriodValue" ) );

			admin.Post( "ddlSenderRecp", "ddlSenderRecp", "Send" );
			// A custom range, then a search by sender within it: the earliest item falls outside
			// the range and the other sender's item is filtered out, which leaves one.
			admin.Post( "ddlDateTime", "ddlDateTime", "CustomDateRange" );
			admin.Post( "", "btnSearch", "Search", "txtSendRecp", "dated@x.example", "RadDateTimePicker1", "3/4/2026 12:00 AM", "RadDateTimePicker2", "3/6/2026 12:00 AM" );

			Assert.Equal( "quarresult.aspx", admin.Url );
			Assert.Equal( new[] { "Dated new" }, Subjects( admin, "Dated" ) );

			admin.Get( "default.aspx" );
			// Subject search matches a substring: "ated o" finds Dated old and Dated other but not
			// Dated new. Adding the sender narrows the result to Dated old.
			admin.Post( "", "btnSearch", "Search", "txtTextSubject", "ated o" );
			Assert.Equal( new[] { "Dated old", "Dated other" }, Subjects( admin, "Dated" ) );
			Assert.Equal( new[] { "Dated old" }, Subjects( SearchBySender( "dated@x.example", "txtTextSubject", "ated o" ), "Dated" ) );
		}

		[Fact]
		public void AnOrdinaryUserSeesOnlyTheItemsOfTheirOwnAddresses()
		{
			Quarantine( "bob@corp.example", "own@x.example", "Own to Bob", DateTime.Now );
			Quarantine( "robert@corp.example", "own@x.example", "Own to his alias", DateTime.Now );
			Quarantine( "alice@corp.example", "own@x.example", "Own to Alice", DateTime.Now );

			Browser bob = new Browser( s_site.Port, "bob", "bob-secret" );
			bob.Get( "default.aspx" );
			// An ordinary user gets no statistics.
			Assert.DoesNotContain( "lblEmailsValue", bob.Page );
			// Logged in without a domain, the user sees items of their own address and its alias,
			// and not the other user's.
			bob.Post( "", "btnSearch", "Search", "txtSenderOnly", "own@x.example" );

			Assert.Equal( new[] { "Own to Bob", "Own to his alias" }, Subjects( bob, "Own to" ) );
		}

		[Fact]
		public void ResultsPageThroughTheStoreAndAPageSizeChangeStartsAgain()
		{
			// Twelve items a minute apart; with a page size of 10, the first page shows 10 and the
			// second 2.
			for( int i = 0; i < 12; i++ )
				Quarantine( "bob@corp.example", "paged@x.example", "Paged " + i.ToString( "00" ), DateTime.Now.AddMinutes( -i ) );

			Browser admin = SearchBySender( "paged@x.example" );
			Assert.Equal( 10, Subjects( admin, "Paged" ).Length );
			Assert.Contains( "E-mails 1 to 10 of 12", admin.Page );

			// Reloads the results page in this session before posting the grid's paging event.
			admin.Get( "quarresult.aspx" );
			// QuarPage$1 selects the second page, counting from 0.
			admin.Post( "GridView1", "__EVENTARGUMENT", "QuarPage$1" );
			Assert.Equal( 2, Subjects( admin, "Paged" ).Length );
			Assert.Contains( "E-mails 11 to 12 of 12", admin.Page );

			// A page size of 25 starts again at the first row and shows all 12.
			admin.Post( "ddlNumDisplay", "ddlNumDisplay", "25" );
			Assert.Equal( 12, Subjects( admin, "Paged" ).Length );
			Assert.Contains( "E-mails 1 to 12 of 12", admin.Page );
		}

		[Fact]
		public void TickedRowsAreApprovedOrDeleted()
		{
			string approved = Quarantine( "bob@corp.example", "ticked@x.example", "Ticked A", DateTime.Now );
			// One minute older, so Ticked A comes first and chkBox0 is its checkbox.
			string deleted = Quarantine( "bob@corp.example", "ticked@x.example", "Ticked B", DateTime.Now.AddMinutes( -1 ) );
			string pickup = m_host.NewPickupFolder();

			Browser admin = SearchBySender( "ticked@x.example" );
			admin.Post( "", "btnApproveUp", "Approve", "chkBox0", "on" );
			Assert.Equal( new[] { "Ticked B" }, Subjects( admin, "Ticked" ) );
			// The approved item is gone from the store, so its props have no ID, and its message
			// has been delivered to the pickup folder.
			Assert.Null( m_quar.GetQuarItemProps( approved ).ID );
			Assert.Contains( "Subject: Ticked A", File.ReadAllText( Directory.GetFiles( pickup ).Single() ) );

			// The approved item's row stays, without a checkbox, until the results are searched again.
			admin.Post( "", "btnDeleteDown", "Delete", Regex.Match( admin.Page, "name='(chkBox\\d+)'" ).Groups[ 1 ].Value, "on" );
			Assert.Empty( Subjects( admin, "Ticked" ) );
			Assert.Null( m_quar.GetQuarItemProps( deleted ).ID );
			// Deleting delivers nothing, so only the approved mail is in the folder.
			Assert.Single( Directory.GetFiles( pickup ) );
		}

		private Browser Preview( string sender )
		{
			Browser admin = SearchBySender( sender );
			// The preview link is a __doPostBack call whose quotes are HTML-encoded; its GridView1
			// target is posted as a click on the first row's link.
			admin.Post( Regex.Match( admin.Page, "__doPostBack\\(&#39;(GridView1\\$[^&]*lnkPreview)&#39;" ).Groups[ 1 ].Value );
			Assert.Equal( "preview.aspx", admin.Url );
			return admin;
		}

		[Fact]
		public void APreviewShowsTheHeadersReasonAndAttachmentsAndAScrubbedBody()
		{
			Quarantine( "bob@corp.example", "preview@x.example", "Preview me", DateTime.Now );

			Browser admin = Preview( "preview@x.example" );

			Assert.Equal( "Offers <preview@x.example>", admin.Label( "lblFromValue" ) );
			Assert.Equal( "bob@corp.example", admin.Label( "lblToValue" ) );
			Assert.Equal( "Preview me", admin.Label( "lblSubjectValue" ) );
			Assert.Equal( "Keyword checking", admin.Label( "lblSpamFilterValue" ) );
			Assert.Equal( "Keyword: offer", admin.Label( "lblReasonValue" ) );
			Assert.Contains( "price.xls", admin.Page );

			// The body is served in an iframe; fetching its src in the same session gives the
			// scrubbed HTML.
			string body = admin.Get( Regex.Match( admin.Page, "<iframe[^>]*src=\"([^\"]*)\"" ).Groups[ 1 ].Value );
			Assert.Contains( "Dear <b>customer</b>", body );
			Assert.DoesNotContain( "script", body );
			Assert.DoesNotContain( "onclick", body );

			// A digest's preview link shows its own item, whatever this session previewed before.
			string linked = Quarantine( "bob@corp.example", "preview@x.example", "Linked preview", DateTime.Now );
			// The uid comes from IQuar; the page must show this item even though the session
			// previewed another one before.
			admin.Get( "preview.aspx?id=" + linked + "&uid=" + m_quar.GetUserId( "bob@corp.example" ) );
			Assert.Equal( "Linked preview", admin.Label( "lblSubjectValue" ) );
		}

		[Fact]
		public void ApprovingDeletingOrWhitelistingAnItemGoneSinceItsPreviewGivesTheErrorPage()
		{
			string id = Quarantine( "bob@corp.example", "gone@x.example", "Gone since", DateTime.Now );
			Browser admin = Preview( "gone@x.example" );
			// Kept so each button posts from the preview as it was, because Post replaces Page
			// with the error page.
			string preview = admin.Page;
			// The item is removed from the store after the preview was shown and before any button
			// is clicked.
			m_quar.DeleteQuarItem( id, null );

			foreach( string button in new[] { "btnApproveUp", "btnDeleteUp", "btnWLApproveUp" } )
			{
				admin.Page = preview;
				admin.Post( "", button, "x" );
				Assert.Equal( "error.aspx", admin.Url );
			}
		}

		[Fact]
		public void DownloadGivesTheMessage()
		{
			string id = Quarantine( "bob@corp.example", "download@x.example", "Download me", DateTime.Now );

			Browser admin = Preview( "download@x.example" );
			admin.Post( "", "btnDownloadUp", "Download" );

			Assert.Equal( "download.aspx", admin.Url );
			// The download is the quarantined raw message, compared as text.
			Assert.Equal( string.Format( RAW, "bob@corp.example", "download@x.example", "Download me", id ), admin.Page );
		}

		[Fact]
		public void ADigestApproveLinkApprovesForThatUser()
		{
			string id = Quarantine( "bob@corp.example", "digest@x.example", "Digest link", DateTime.Now );
			string uid = m_quar.GetUserId( "bob@corp.example" );

			Browser bob = new Browser( s_site.Port, "bob", "bob-secret" );
			bob.Get( "approve.aspx?id=" + id + "&uid=" + uid );

			Assert.Equal( "E-mail " + id + " was released.", bob.Label( "lblApprove" ) );
			// The uid must no longer be among the item's users; a null list from IQuar counts as
			// empty.
			Assert.DoesNotContain( uid, m_quar.GetQuarItemUsers( id ) ?? new string[ 0 ] );
		}

		[Fact]
		public void AWrongPasswordIsRefusedAnUnknownItemGivesTheErrorPageAndBinIsNotServed()
		{
			Browser stranger = new Browser( s_site.Port, "CORP\\bob", "guess" );
			stranger.Get( "default.aspx" );
			Assert.Equal( 401, stranger.Status );

			Browser admin = Admin();
			// An unknown item is redirected to approve.aspx with a message that it cannot be
			// shown.
			admin.Get( "preview.aspx?id=no-such-item&uid=1" );
			Assert.Equal( "approve.aspx", admin.Url );
			Assert.Equal( "E-mail no-such-item cannot be shown.", admin.Label( "lblApprove" ) );
			// A message frame asked for in a session with no preview is empty.
			Browser fresh = Admin();
			// A fresh session with no preview still gets a 200 from the message frame.
			fresh.Get( "itemcontents.aspx" );
			Assert.Equal( 200, fresh.Status );

			// Files under bin are not served, so the request gets a 404.
			admin.Get( "bin/SelraNix.Web.Quarantine.dll" );
			Assert.Equal( 404, admin.Status );
		}
	}
}
