/*
 * Integration tests that drive the running host end to end. Each test writes a raw message and its
 * property bag into the host's MiddleQueue folder, waits for the host to consume the props file,
 * then reads the resulting .processed bag. It also inspects what the action plug-ins left behind
 * in the quarantine store, a pickup folder, log files or save paths. Bits in the current and
 * global action properties select which plug-ins act, and each test checks which bits are still
 * set afterwards. The tests share one host through the Host collection, so xUnit does not run them
 * in parallel with one another.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using MimeKit;
using SelraNix.ML;
using SelraNix.ML.MiddleMan;
using SelraNix.ML.Quar;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// Items dropped into the middle queue of the running host, as the scanning engine hands them
	/// over, and what each action plug-in makes of them.
	/// </summary>
	[Collection( "Host" )]
	public class PipelineTests
	{
		/// <summary>
		/// Raw message written as the .eml of every queued item; saved copies are compared against
		/// it exactly, and its subject and Message-ID match the default bag values in Run.
		/// </summary>
		private const string RAW = "From: spam@x.example\r\nTo: a@y.example\r\nSubject: Cheap pills\r\nMessage-ID: <m1@x.example>\r\nX-GFIME-MASPAM: SPAM\r\n\r\nBuy now\r\n";
		/// <summary>
		/// Prefix for the per-item quarantine properties, such as emailid, processtime and pluginid
		/// used below.
		/// </summary>
		private static readonly string QUARANTINE = ItemSchema.MES_ACTIONS_DEFINITIONS_NAMESPACE + "quarantine/";
		private readonly HostFixture m_host;

		public PipelineTests( HostFixture host )
		{
			m_host = host;
		}

		/// <summary>
		/// Queues a message with the properties given as names and values (null leaves one out),
		/// plus the usual mail properties, waits until the host has processed it and returns its
		/// properties then.
		/// </summary>
		private Hashtable Run( params object[] namesAndValues )
		{
			Hashtable properties = new Hashtable
			{
				{ ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER, new[] { "spam@x.example" } },
				{ ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST, new[] { "a@y.example", "b@y.example" } },
				{ ItemSchema.MES_ACTIONS_SENDNDR_PROP_LOCAL_RECIPIENTS, new[] { "a@y.example" } },
				{ ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT, "Cheap pills" },
				{ ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID, "<m1@x.example>" },
				{ ItemSchema.MES_ACTIONS_PROP_MAIL_BLOCK_REPORT, "Keyword: pills" }
			};
			// Arguments come in name/value pairs, and an odd count would index past the end. Each
			// name is removed first so that a null value drops a default, e.g. passing the
			// recipient list with null leaves the bag without one.
			for( int i = 0; i < namesAndValues.Length; i += 2 )
			{
				properties.Remove( namesAndValues[ i ] );
				if( namesAndValues[ i + 1 ] != null )
					properties[ namesAndValues[ i ] ] = namesAndValues[ i + 1 ];
			}

			string queue = Path.Combine( m_host.ProductPath, "MiddleQueue" );
			string name = Path.Combine( queue, Guid.NewGuid().ToString( "N" ) );
			// The message is written before the bag, and the bag is saved under .tmp and then
			// renamed, so a .props file only appears once both files are complete.
			File.WriteAllText( name + ".eml", RAW );
			PropertyBag.Save( name + ".tmp", properties );
			File.Move( name + ".tmp", name + ".props" );
			// Polls every 100 ms for at most 300 tries, about 30 seconds, until the host removes
			// the .props file; on timeout the loop just ends and the .processed read follows
			// regardless.
			for( int wait = 0; File.Exists( name + ".props" ) && wait < 300; wait++ )
				Thread.Sleep( 100 );
			// Reads back the bag the host leaves under .processed through Item, so the values
			// arrive as the host wrote them.
			return new Item( new PropertyBag( name + ".processed" ) ).Properties;
		}

		private static int Current( Hashtable properties )
		{
			// The unboxing cast throws if the host left the property out or stored another type,
			// which fails the test.
			return ( int ) properties[ ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION ];
		}

		private static int Global( Hashtable properties )
		{
			return ( int ) properties[ ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION ];
		}

		[Fact]
		public void QuarantineStoresTheItemForItsRecipientsOrSavesItToThePreQuarantineFolder()
		{
			IQuar quar = m_host.Get<IQuar>( "Quar.rem" );
			string id = Guid.NewGuid().ToString();
			// With 0x800 and 0x40 set, only 0x800 is expected to be cleared after quarantining,
			// while 0x40 stays for its own plug-in. The braces around the id are expected to be
			// dropped, since the store is then queried by the bare GUID.
			Hashtable done = Run( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x800 | 0x40, QUARANTINE + "emailid", "{" + id + "}",
				QUARANTINE + "processtime", "2026-12-01T08:30:00", QUARANTINE + "pluginid", "7" );
			Assert.Equal( 0x40, Current( done ) );
			QuarItemProps props = quar.GetQuarItemProps( id );
			Assert.Equal( "Cheap pills", props.itemsubject );
			Assert.Equal( 7, props.module );
			// The processtime string is expected to come back as the received date, and the full
			// recipient list, not just the local recipients, as the owners.
			Assert.Equal( new DateTime( 2026, 12, 1, 8, 30, 0 ), props.dtrec );
			Assert.Equal( new[] { "a@y.example", "b@y.example" }, quar.GetQuarItemUsers( id ).Select( quar.GetUserAddress ).OrderBy( a => a ) );

			string preDir = Path.Combine( m_host.ProductPath, "prequarantine" );
			// Restarts the host with pre-quarantine on for the listed address. The recipient below
			// differs from it only in case, so the match is expected to ignore case, and the raw
			// message goes to the folder instead of into the store.
			m_host.Restart( "QuarPre", "include", "QuarPreDir", preDir, "QuarPreEmails", "vip@y.example" );
			quar = m_host.Get<IQuar>( "Quar.rem" );
			string vip = Guid.NewGuid().ToString();
			done = Run( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x800, QUARANTINE + "emailid", vip,
				ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST, new[] { "VIP@y.example" } );
			Assert.Equal( 0, Current( done ) );
			Assert.Null( quar.GetQuarItemProps( vip ).itemid );
			Assert.Equal( RAW, File.ReadAllText( Directory.GetFiles( preDir ).Single() ) );
		}

		[Fact]
		public void AFakeNdrBouncesToTheSenderOncePerRecipient()
		{
			string pickup = m_host.NewPickupFolder();
			// Bit 0x80 alone is expected to be cleared, with one bounce written for each address
			// in the default recipient list, so two.
			Assert.Equal( 0, Current( Run( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x80 ) ) );
			string[] bounces = Directory.GetFiles( pickup );
			Assert.Equal( 2, bounces.Length );
			foreach( string eml in bounces )
			{
				// Each bounce is addressed to the original sender and is a delivery-status report.
				// Its first per-recipient group, after the per-message group at index 0, carries
				// status 5.1.1, and the original message is attached.
				Assert.Equal( new[] { "spam@x.example" }, HostServicesTests.ReadEnvelope( eml, "x-receiver" ) );
				MimeMessage bounce = MimeMessage.Load( eml );
				Assert.Equal( "multipart/report", bounce.Body.ContentType.MimeType );
				MessageDeliveryStatus status = bounce.Attachments.OfType<MessageDeliveryStatus>().Single();
				Assert.Equal( "5.1.1", status.StatusGroups[ 1 ][ "Status" ] );
				Assert.Equal( "Buy now", bounce.Attachments.OfType<MessagePart>().Single().Message.TextBody.Trim() );
			}
			// Between them, the two bounces name each recipient exactly once as Final-Recipient.
			Assert.Equal( new[] { "RFC822; a@y.example", "RFC822; b@y.example" },
				bounces.Select( b => MimeMessage.Load( b ).Attachments.OfType<MessageDeliveryStatus>().Single().StatusGroups[ 1 ][ "Final-Recipient" ] ).OrderBy( r => r ) );

			// With no valid recipient there is nobody to bounce for.
			pickup = m_host.NewPickupFolder();
			// The bit is still cleared even though no bounce is written for an entry that is not
			// an address.
			Assert.Equal( 0, Current( Run( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x80, ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST, new[] { "nobody" } ) ) );
			// The fresh pickup folder may never be created, so both its absence and its emptiness
			// pass.
			Assert.False( Directory.Exists( pickup ) && Directory.GetFiles( pickup ).Any() );
		}

		[Fact]
		public void TheCsvLogGetsARowAndRotatesBySizeAndByTime()
		{
			string logs = Path.Combine( m_host.ProductPath, "Logs" );
			Hashtable done = Run( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x40, ItemSchema.MES_ACTIONS_WRITECSV_PROP_LOG_FILE, "blocked.csv",
				ItemSchema.MES_ACTIONS_PROP_ACTIONING_MODULE_NAME, "Keywords", ItemSchema.MES_ACTIONS_WRITECSV_PROP_ACTION_STRING, "Deleted" );
			Assert.Equal( 0, Current( done ) );
			string row = File.ReadAllLines( Path.Combine( logs, "blocked.csv" ) ).Single();
			// The row ends with module, sender, comma-joined recipients, subject, action string,
			// block report and Message-ID, each quoted; whatever precedes them is not checked.
			Assert.EndsWith( "\"Keywords\",\"spam@x.example\",\"a@y.example,b@y.example\",\"Cheap pills\",\"Deleted\",\"Keyword: pills\",\"<m1@x.example>\"", row );

			// The first field of the first line is read as the log's start time; dating it two
			// days back makes the file old and gives the date expected in the rotated name.
			string started = "\"" + DateTime.Now.AddDays( -2 ).ToString( "MM/dd/yy HH:mm:ss" ) + "\",\"old\"";
			// Padding of 1,100,000 characters makes this file large enough to exceed the size
			// limit configured next.
			File.WriteAllText( Path.Combine( logs, "big.csv" ), started + Environment.NewLine + new string( 'x', 1100000 ) );
			File.WriteAllText( Path.Combine( logs, "daily" ), started + Environment.NewLine );
			m_host.Configure( "IsLogRotationEnabled", true, "LogRotationCriteria", "Size", "LogRotationLimit", 1 );
			Run( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x40, ItemSchema.MES_ACTIONS_WRITECSV_PROP_LOG_FILE, "big.csv" );
			// Time-based rotation with limit 0: the daily file, started two days back, is expected
			// to rotate on the next write.
			m_host.Configure( "LogRotationCriteria", "Time", "LogRotationLimit", 0 );
			Run( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x40, ItemSchema.MES_ACTIONS_WRITECSV_PROP_LOG_FILE, "daily" );
			// Rotation is switched off again so later tests sharing the host write logs without
			// rotating.
			m_host.Configure( "IsLogRotationEnabled", false );

			foreach( string log in new[] { "big.csv", "daily" } )
			{
				// After rotation each log holds only the one new row.
				Assert.Single( File.ReadAllLines( Path.Combine( logs, log ) ) );
				// Rotated copies are named after the base name plus an underscore and the start
				// date as yyyyMMdd. Anything may follow that prefix as long as the original
				// extension is kept, which is empty for daily.
				string rotated = Path.Combine( logs, Path.GetFileNameWithoutExtension( log ) + "_" + DateTime.Now.AddDays( -2 ).ToString( "yyyyMMdd" ) );
				Assert.Single( Directory.GetFiles( logs ).Where( f => f.StartsWith( rotated ) && f.EndsWith( Path.GetExtension( log ) ) ) );
			}
		}

		[Fact]
		public void AForwardGoesToTheRuleOrTheGlobalRecipientWithItsHeadersRewritten()
		{
			string pickup = m_host.NewPickupFolder();
			// Bit 0x8 with the rule's forward properties; the display name in From is expected to
			// be reduced to the bare address in the envelope sender.
			Hashtable done = Run( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x8, ItemSchema.MES_ACTIONS_FORWARD_PROP_SMTP_TO, "review@y.example",
				ItemSchema.MES_ACTIONS_FORWARD_PROP_SMTP_FROM, "\"Filter\" <filter@y.example>", ItemSchema.MES_ACTIONS_FORWARD_PROP_SUBJECT, "[Blocked] Cheap pills",
				ItemSchema.MES_ACTIONS_PROP_ALK, "loop-key" );
			Assert.Equal( 0, Current( done ) );
			string eml = Directory.GetFiles( pickup ).Single();
			Assert.Equal( new[] { "filter@y.example" }, HostServicesTests.ReadEnvelope( eml, "x-sender" ) );
			Assert.Equal( new[] { "review@y.example" }, HostServicesTests.ReadEnvelope( eml, "x-receiver" ) );
			MimeMessage forwarded = MimeMessage.Load( eml );
			Assert.Equal( "[Blocked] Cheap pills", forwarded.Subject );
			// The original Message-ID moves to Old-Message-ID, the Message-ID header is left
			// empty, and the loop key is written as X-ALK.
			Assert.Equal( "<m1@x.example>", forwarded.Headers[ "Old-Message-ID" ] );
			Assert.Equal( "", forwarded.Headers[ "Message-ID" ].Trim() );
			Assert.Equal( "loop-key", forwarded.Headers[ "X-ALK" ] );
			Assert.Equal( "Buy now", forwarded.TextBody.Trim() );

			pickup = m_host.NewPickupFolder();
			// Global forward: no current action, only the trigger flag and 0x8 in the global
			// action. The sender list holds no valid address, so the envelope sender is expected
			// to fall back to the configured administrator, and the original subject is kept.
			done = Run( ItemSchema.MES_ACTIONS_PROP_TRIGGER_GLOBAL_ACTION, true, ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION, 0x8,
				ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_RECIPIENT, "admin@y.example", ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_SENDER, new[] { "not an address" } );
			Assert.Equal( 0, Global( done ) );
			eml = Directory.GetFiles( pickup ).Single();
			Assert.Equal( new[] { "admin@y.example" }, HostServicesTests.ReadEnvelope( eml, "x-receiver" ) );
			Assert.Equal( new[] { SelraNix.ML.MECS.Configuration.CreateInstance().GetAdministrator() }, HostServicesTests.ReadEnvelope( eml, "x-sender" ) );
			Assert.Equal( "Cheap pills", MimeMessage.Load( eml ).Subject );
		}

		[Fact]
		public void SaveToDiskCopiesTheMessageToTheRuleOrTheGlobalPath()
		{
			string folder = Path.Combine( m_host.ProductPath, "saved-" + Guid.NewGuid().ToString( "N" ) );
			// Both the rule path and the global path point into folders that do not exist yet, so
			// the save is expected to create them, including the nested global folder.
			Hashtable done = Run( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x2, ItemSchema.MES_ACTIONS_MOVE2FOLDER_PROP_FOLDER, Path.Combine( folder, "rule.eml" ),
				ItemSchema.MES_ACTIONS_PROP_TRIGGER_GLOBAL_ACTION, true, ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION, 0x2,
				ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_MOVE_FOLDER, Path.Combine( folder, "global", "all.eml" ) );
			Assert.Equal( 0, Current( done ) );
			Assert.Equal( 0, Global( done ) );
			Assert.Equal( RAW, File.ReadAllText( Path.Combine( folder, "rule.eml" ) ) );
			Assert.Equal( RAW, File.ReadAllText( Path.Combine( folder, "global", "all.eml" ) ) );
		}

		[Fact]
		public void MoveToExchangeFolderSavesTheMailInEachMailboxAndLeavesTheOthersToTheGlobalAction()
		{
			// The account as the wizard stores it, its password encrypted with the wizard's EncDec.
			string password = ( string ) typeof( E2007Install.program ).Assembly.GetType( "E2007Install.EncDec" ).GetMethod( "Encrypt" )
				.Invoke( null, new object[] { "bob-secret", "<PASS_PHRASE>", "<SALT_VALUE>", "SHA1", 2, "@1B2c3D4e5F6g7H8", 256 } );
			SelraNix.ML.MECS.IConfiguration configuration = SelraNix.ML.MECS.Configuration.CreateInstance();
			configuration.SetMoveToExchangeUsernamePassword( "CORP\\bob", password );
			// WriteRefresh makes the new account settings take effect before the item is queued.
			configuration.WriteRefresh();
			string junk = Path.Combine( m_host.StandInDir, "mailboxes", "alice@corp.example", "Junk E-mail" );
			Directory.CreateDirectory( junk );
			string folder = Path.Combine( m_host.ProductPath, "saved-" + Guid.NewGuid().ToString( "N" ) );

			// alice by one of her other addresses, and a recipient without a mailbox.
			Hashtable done = Run( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x4, ItemSchema.MES_ACTIONS_MVEXCH_PROP_FOLDER, "Junk E-mail",
				ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST, new[] { "a.smith@corp.example", "nobody@corp.example" },
				ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION, 0x2, ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_MOVE_FOLDER, Path.Combine( folder, "all.eml" ) );
			// alice's copy lands in her folder even though she was addressed by another address,
			// so the mailbox lookup is expected to resolve her other addresses.
			Assert.Equal( RAW, File.ReadAllText( Directory.GetFiles( junk, "*.eml" ).Single() ) );
			Assert.Equal( 0, Current( done ) );
			// The recipient list is cut down to the one without a mailbox, and the global save
			// then runs for it even though the trigger flag is not set.
			Assert.Equal( new[] { "nobody@corp.example" }, ( string[] ) done[ ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST ] );
			Assert.Equal( RAW, File.ReadAllText( Path.Combine( folder, "all.eml" ) ) );
		}

		[Fact]
		public void APluginActsOnlyOnItsBitLeavesItSetWhenAPropertyIsMissingAndRunsGlobalActionsOnlyWhenTriggered()
		{
			string pickup = m_host.NewPickupFolder();
			string folder = Path.Combine( m_host.ProductPath, "saved-" + Guid.NewGuid().ToString( "N" ) );
			string id = Guid.NewGuid().ToString();
			// Only bit 0x1 is set. The forward, save and quarantine properties are all present but
			// their bits are clear, and the global action is set without the trigger. So 0x1 and
			// the global bits are expected to stay untouched, and nothing is sent, saved or
			// stored.
			Hashtable done = Run( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x1, QUARANTINE + "emailid", id,
				ItemSchema.MES_ACTIONS_FORWARD_PROP_SMTP_TO, "review@y.example", ItemSchema.MES_ACTIONS_FORWARD_PROP_SMTP_FROM, "filter@y.example",
				ItemSchema.MES_ACTIONS_FORWARD_PROP_SUBJECT, "Fwd", ItemSchema.MES_ACTIONS_MOVE2FOLDER_PROP_FOLDER, Path.Combine( folder, "rule.eml" ),
				ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION, 0x8 | 0x2, ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_RECIPIENT, "admin@y.example",
				ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_FRWD_SENDER, new[] { "filter@y.example" },
				ItemSchema.MES_ACTIONS_PROP_GLOBAL_ACTION_MOVE_FOLDER, Path.Combine( folder, "all.eml" ) );
			Assert.Equal( 0x1, Current( done ) );
			Assert.Equal( 0x8 | 0x2, Global( done ) );
			Assert.False( Directory.Exists( pickup ) );
			Assert.False( Directory.Exists( folder ) );
			Assert.Null( m_host.Get<IQuar>( "Quar.rem" ).GetQuarItemProps( id ).itemid );

			// Reuses the same id with the recipient list removed. This bag also carries no forward
			// target and no save folder, so each of the three selected plug-ins lacks a property
			// and all three bits are expected to stay set.
			done = Run( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x800 | 0x8 | 0x2, QUARANTINE + "emailid", id,
				ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST, null );
			Assert.Equal( 0x800 | 0x8 | 0x2, Current( done ) );
			Assert.False( Directory.Exists( pickup ) );
			Assert.Null( m_host.Get<IQuar>( "Quar.rem" ).GetQuarItemProps( id ).itemid );
		}
	}
}
