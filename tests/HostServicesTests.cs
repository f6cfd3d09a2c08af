/*
 * Exercises the host's remoted services from a client's side, sharing the "Host" collection's
 * HostFixture. It covers configuration written through one object and read through another,
 * notifications and raw messages submitted into a pickup folder and read back with MimeKit, and
 * public folder training driven through its COM-visible proxy. Tests that submit mail first point
 * the pickup folder at a fresh empty one, so exactly one .eml appears. The fixture's Restart
 * rewrites the host's config, and the settings it adds stay for later tests.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using MessageObject = MEC.NotificationServices.MessageObject;
using MimeKit;
using SelraNix.ML.MECS;
using SelraNix.ML.NS;
using Xunit;

namespace BackEnd.Tests
{
	[Collection( "Host" )]
	public class HostServicesTests
	{
		private readonly HostFixture m_host;

		public HostServicesTests( HostFixture host )
		{
			m_host = host;
		}

		internal static string[] ReadEnvelope( string eml, string field )
		{
			return File.ReadAllLines( eml ).TakeWhile( l => l.StartsWith( "x-" ) ).Where( l => l.StartsWith( field + ": " ) ).Select( l => l.Substring( field.Length + 2 ) ).ToArray();
		}

		[Fact]
		public void ASettingWrittenByOneClientIsReadBackByAnother()
		{
			// The writer is fetched by URL from the host and the reader is made with
			// Configuration.CreateInstance; the reader must see the writes once WriteRefresh has
			// run.
			IConfiguration writer = m_host.Get<IConfiguration>( "Configuration.rem" );
			writer.SetLocalDomains( new ArrayList { "a.example", "b.example" } );
			writer.SetActionFlag( "rule7", 0x41 );
			writer.SetQuarURL( 1, "http://mx/SpamQuarantine/" );
			writer.WriteRefresh();

			IConfiguration reader = Configuration.CreateInstance();
			Assert.Equal( new[] { "a.example", "b.example" }, reader.GetLocalDomains().Cast<string>() );
			Assert.Equal( 0x41, reader.GetActionFlag( "rule7" ) );
			// A flag that was never set reads as 0.
			Assert.Equal( 0, reader.GetActionFlag( "unset" ) );
			Assert.Equal( "http://mx/SpamQuarantine/", reader.GetQuarantineURL() );
			Assert.Contains( "a.example", File.ReadAllText( Path.Combine( m_host.ProductPath, "Data", "configuration.xml" ) ) );
		}

		[Fact]
		public void ANotificationFromATemplateArrivesWithItsAttachmentAndEnvelope()
		{
			string pickup = m_host.NewPickupFolder();
			using( NotificationObject ndr = new NotificationObject( "http://templates.landetro.com/selranix/ndr" ) )
			{
				using( AttachmentObject status = ndr.AddAttachment( "message/delivery-status", "ATT00001.dat" ) )
				{
					status.Write( Encoding.ASCII.GetBytes( "Reporting-MTA: dns; mx.example\r\n\r\nFinal-Recipient: RFC822; bob@x.example\r\nAction: failed\r\nStatus: 5.1.1\r\n" ) );
					// The attachment's bytes are written and flushed before it is disposed and
					// before the notification is submitted.
					status.Flush();
				}
				ndr.AddProperty( "ALK", "k1" );
				MessageEnvelope envelope = new MessageEnvelope { Sender = "Mail Server <postmaster@mx.example>" };
				envelope.AddRecipient( "alice@y.example" );
				envelope.AddRecipient( "carol@y.example" );
				ndr.ResolveTemplates( "<NDR><SUBJECT><![CDATA[Lunch]]></SUBJECT><DATE>today</DATE><RECIPIENT>bob@x.example</RECIPIENT><MIME_RECIPIENTS>bob@x.example</MIME_RECIPIENTS><MACHINE_NAME>mx</MACHINE_NAME></NDR>" );
				ndr.Submit( envelope );
			}

			string eml = Directory.GetFiles( pickup, "*.eml" ).Single();
			// The display name is dropped from the sender, so the envelope holds the bare address.
			Assert.Equal( new[] { "postmaster@mx.example" }, ReadEnvelope( eml, "x-sender" ) );
			Assert.Equal( new[] { "alice@y.example", "carol@y.example" }, ReadEnvelope( eml, "x-receiver" ) );
			MimeMessage message = MimeMessage.Load( eml );
			Assert.Equal( "Undeliverable: Lunch", message.Subject );
			Assert.Contains( "bob@x.example: 5.1.1 user unknown", message.TextBody );
			Assert.Equal( "k1", message.Headers[ "X-ALK" ] );
			MimeEntity attachment = message.Attachments.Single();
			Assert.Equal( "message/delivery-status", attachment.ContentType.MimeType );
			Assert.Equal( "ATT00001.dat", attachment.ContentDisposition.FileName );
			Assert.Equal( "multipart/report", message.Body.ContentType.MimeType );
		}

		[Fact]
		public void ARawMessageWithAReplacedHeaderKeepsItsBody()
		{
			string pickup = m_host.NewPickupFolder();
			string body = "Line one\r\nLine two with a long text that stays the same\r\n";
			using( MessageObject raw = new MessageObject() )
			{
				raw.Write( Encoding.ASCII.GetBytes( "From: a@x.example\r\nTo: b@y.example\r\nSubject: Original\r\nMessage-ID: <1@x.example>\r\n\r\n" ) );
				raw.Write( Encoding.ASCII.GetBytes( body ) );
				raw.Flush();
				// Headers are replaced after the raw bytes are flushed; the read-back Subject
				// shows that "subject" matched the existing Subject header.
				raw[ "subject" ] = "Forwarded";
				raw[ "Old-Message-ID" ] = "<1@x.example>";
				// An empty value leaves a Message-ID header with nothing in it, as the read-back
				// checks, rather than removing it.
				raw[ "Message-ID" ] = "";
				MessageEnvelope envelope = new MessageEnvelope { Sender = "a@x.example" };
				envelope.AddRecipient( "fwd@z.example" );
				raw.Submit( envelope );
			}

			string eml = Directory.GetFiles( pickup, "*.eml" ).Single();
			MimeMessage message = MimeMessage.Load( eml );
			Assert.Equal( "Forwarded", message.Subject );
			Assert.Equal( "<1@x.example>", message.Headers[ "Old-Message-ID" ] );
			Assert.Equal( "", message.Headers[ "Message-ID" ].Trim() );
			// The body must follow the blank line ending the headers byte for byte.
			Assert.EndsWith( "\r\n\r\n" + body, File.ReadAllText( eml ) );
		}

		[Fact]
		public void SubmitToAnUnwritablePickupFolderThrows()
		{
			string blocker = Path.Combine( m_host.ProductPath, "not-a-folder" );
			// A file at this path means no folder can be made under it. The pickup folder stays
			// set there, and the other submitting tests call NewPickupFolder first.
			File.WriteAllText( blocker, "" );
			Configuration.CreateInstance().SetSMTPPickupFolder( Path.Combine( blocker, "pickup" ) );
			using( NotificationObject notice = new NotificationObject( "http://templates.landetro.com/selranix/lowdiskspace" ) )
			{
				notice.ResolveTemplates( "<diskspace></diskspace>" );
				MessageEnvelope envelope = new MessageEnvelope { Sender = "quar@mx.example" };
				envelope.AddRecipient( "admin@mx.example" );
				Assert.ThrowsAny<Exception>( new Action( () => notice.Submit( envelope ) ) );
			}
		}

		private Hashtable Tokens( string file )
		{
			Hashtable tokens = new Hashtable();
			foreach( string line in File.ReadAllLines( Path.Combine( m_host.ProductPath, "Data", file ) ) )
				tokens[ line.Split( ' ' )[ 0 ] ] = int.Parse( line.Split( ' ' )[ 1 ] );
			return tokens;
		}

		[Fact]
		public void PublicFolderTrainingLearnsEachNewMessageOfBothFoldersOnceEvenAfterAFailedScanAndTestChecksTheFolders()
		{
			string folders = Path.Combine( m_host.StandInDir, "mailboxes", "bob@corp.example", "Public Folders" );
			Directory.CreateDirectory( Path.Combine( folders, "Spam" ) );
			Directory.CreateDirectory( Path.Combine( folders, "Ham" ) );
			File.WriteAllText( Path.Combine( folders, "Spam", "1.eml" ), "Subject: Cheap pills\r\n\r\nBuy cheap pills now\r\n" );
			File.WriteAllText( Path.Combine( folders, "Ham", "1.eml" ), "Subject: Minutes\r\n\r\nThe minutes of the meeting\r\n" );
			// Settings as name and value pairs, appended to the host's config before it restarts.
			m_host.Restart( "PFTrainingUser", "CORP\\bob", "PFTrainingPassword", "bob-secret" );

			// As the caller of the COM-visible proxy does.
			PFTrainingProxy.PFTrainingHelper helper = new PFTrainingProxy.PFTrainingHelper();
			Assert.Equal( 0u, helper.init( "tcp://127.0.0.1:" + m_host.Port + "/PublicFolderTraining.rem" ) );
			Assert.Equal( 0u, helper.test() );
			Assert.Equal( 0u, helper.scannow() );
			// The one spam message has "pills" in its subject and in its body, giving 2; "minutes"
			// is likewise 2 in the ham file and absent from the spam file.
			Assert.Equal( 2, Tokens( "spam.tok" )[ "pills" ] );
			Assert.Null( Tokens( "spam.tok" )[ "minutes" ] );
			Assert.Equal( 2, Tokens( "ham.tok" )[ "minutes" ] );

			File.WriteAllText( Path.Combine( folders, "Spam", "2.eml" ), "Subject: Pills\r\n\r\nmore pills\r\n" );
			Assert.Equal( 0u, helper.scannow() );
			// Only 2.eml is new and adds two; 1.eml is not learned again, and the ham count stays.
			Assert.Equal( 4, Tokens( "spam.tok" )[ "pills" ] );
			Assert.Equal( 2, Tokens( "ham.tok" )[ "minutes" ] );

			m_host.Restart( "PFTrainingPassword", "wrong" );
			Assert.Equal( 0x80004005u, helper.test() );
			// A folder of that name deeper down is not the folder the path names.
			Directory.CreateDirectory( Path.Combine( folders, "Archive", "Nowhere" ) );
			// The password is set back, and the ham folder now names a path that exists only under
			// Archive.
			m_host.Restart( "PFTrainingPassword", "bob-secret", "PFTrainingHamFolder", "/Public Folders/Nowhere" );
			Assert.Equal( 0x80004005u, helper.test() );
			File.WriteAllText( Path.Combine( folders, "Spam", "3.eml" ), "Subject: Pills\r\n\r\neven more pills\r\n" );
			Assert.Equal( 0x80004005u, helper.scannow() );
			// The failed scan learned nothing from 3.eml.
			Assert.Equal( 4, Tokens( "spam.tok" )[ "pills" ] );

			// The message that came during the failed scan is trained once the folder is fixed.
			m_host.Restart( "PFTrainingHamFolder", "/Public Folders/Ham" );
			// Restart only appends settings, and a later add with the same key overrides an
			// earlier one, so the password set two restarts ago still holds; 3.eml now adds two,
			// giving 6.
			Assert.Equal( 0u, helper.scannow() );
			Assert.Equal( 6, Tokens( "spam.tok" )[ "pills" ] );
		}
	}
}
