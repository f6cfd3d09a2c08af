/*
 * Drives the quarantine digest, the spam digest and the reporting maintenance plug-ins through the
 * host fixture and checks what they produce. Each test seeds input first: quarantine items through
 * the IQuar object, spam records in a text store, or rows in a fresh reporting database. It then
 * ticks the plug-in's timer once unconfigured and once with its settings, and reads the delivered
 * mail files from the pickup folder, keyed by x-receiver. Each digest helper switches its plug-in
 * off again in a finally block, so a tick in a later test sends nothing unasked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SelraNix.ML.MECS;
using SelraNix.ML.Quar;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// The service plug-ins as the host runs them: each test fires the plug-in's timer in the host
	/// and reads what it delivered into the pickup folder, or left in the reporting database.
	/// </summary>
	[Collection( "Host" )]
	public class ServicePluginTests
	{
		/// <summary>
		/// Plug-in names passed to FireTimer together with the name of the timer method to run.
		/// </summary>
		private const string QUAR_DIGEST = "SelraNix.ML.Quar.Digest";
		private const string SPAM_DIGEST = "MEDigest.DigestPlugin";
		private readonly HostFixture m_host;
		/// <summary>
		/// The quarantine store, fetched from the host under the name Quar.rem; the items added
		/// here are what the quarantine digest reads.
		/// </summary>
		private readonly IQuar m_quar;

		public ServicePluginTests( HostFixture host )
		{
			m_host = host;
			m_quar = host.Get<IQuar>( "Quar.rem" );
		}

		/// <summary>The mails in the pickup folder, by their x-receiver.</summary>
		private static Dictionary<string, string> Mails( string pickup )
		{
			// With no pickup folder the result is an empty map rather than a
			// DirectoryNotFoundException.
			if( !Directory.Exists( pickup ) )
				return new Dictionary<string, string>();
			// Each file is keyed by the text of its first x-receiver line. A file without one is
			// keyed by the empty string, and two files for one receiver make ToDictionary throw,
			// so every use also proves there is one mail per recipient.
			return Directory.GetFiles( pickup ).Select( File.ReadAllText )
				.ToDictionary( m => Regex.Match( m, "^x-receiver: (.*)$", RegexOptions.Multiline ).Groups[ 1 ].Value.Trim() );
		}

		private string Quarantine( string recipient, string subject )
		{
			// Received five minutes ago and stored now, so the item is newer than the HourAgo
			// last-sent mark that the digest tests pass.
			QuarItemProps props = QuarItemProps.CreateQuarItemProps( "<" + Guid.NewGuid() + "@x>", recipient, "spam@x.example", subject, "Keyword: offer", 3, DateTime.Now.AddMinutes( -5 ), DateTime.Now, "mx1" );
			// The test sets the item id itself so it can return it and find it again in the
			// digest's links.
			props.itemid = Guid.NewGuid().ToString();
			m_quar.AddQuarItem( new[] { recipient }, props, new MemoryStream( Encoding.ASCII.GetBytes( "Subject: " + subject + "\r\n\r\nbody\r\n" ) ) );
			return props.itemid;
		}

		private static string HourAgo
		{
			// One hour back in round-trip ("o") format; given as LastSentQuarDigest, it makes
			// every item quarantined during the test count as new.
			get { return DateTime.Now.AddHours( -1 ).ToString( "o" ); }
		}

		/// <summary>Runs a quarantine digest with the settings given and returns the pickup folder.</summary>
		private string QuarantineDigest( params object[] settings )
		{
			// An unconfigured first tick, as in SpamDigests, so the tick after Configure is the
			// one that runs with these settings.
			m_host.FireTimer( QUAR_DIGEST, "CheckDigestSchedule" );
			// User quarantine and the link base URL are always set, and the caller's name/value
			// pairs are appended. With no settings LastSentQuarDigest is not set again, which the
			// first test relies on for its second, empty digest.
			m_host.Configure( new object[] { "IsUserQuarEnabled", "true", "QuarURL.1", "http://quar.example/SpamQuarantine/" }.Concat( settings ).ToArray() );
			string pickup = m_host.NewPickupFolder();
			try
			{
				m_host.FireTimer( QUAR_DIGEST, "CheckDigestSchedule" );
			}
			finally
			{
				// Switched off even when the tick throws, so the plug-in does not mail again on
				// ticks in other tests.
				m_host.Configure( "IsUserQuarEnabled", "false" );
			}
			return pickup;
		}

		[Fact]
		public void TheQuarantineDigestListsEachDirectoryUsersNewItemsWithLinksToThem()
		{
			string bob = Quarantine( "bob@corp.example", "Offer for Bob" );
			string robert = Quarantine( "robert@corp.example", "Offer for Robert" );
			Quarantine( "carol@corp.example", "Offer for a disabled account" );

			// A use-users-in-list value of 0 with an empty list means an exclude list that leaves
			// out nobody.
			Dictionary<string, string> mails = Mails( QuarantineDigest( "LastSentQuarDigest", HourAgo, "UserQuarUseUsersInList", "0", "QuarantineUserList", new string[ 0 ] ) );

			// Bob's aliases share his digest; Carol's account is disabled.
			Assert.False( mails.ContainsKey( "robert@corp.example" ) );
			Assert.False( mails.ContainsKey( "carol@corp.example" ) );
			string digest = mails[ "bob@corp.example" ];
			Assert.Contains( "Subject: Quarantine digest", digest );
			Assert.Contains( "Offer for Bob", digest );
			Assert.Contains( "Offer for Robert", digest );
			foreach( string id in new[] { bob, robert } )
			{
				// The uid is read from this item's approve link. That same uid must be among the
				// item's users and must appear in its preview link, so both links address one
				// user.
				string uid = Regex.Match( digest, @"approve\.aspx\?id=" + id + @"&uid=(\S+)" ).Groups[ 1 ].Value;
				Assert.Contains( uid, m_quar.GetQuarItemUsers( id ) );
				Assert.Contains( "http://quar.example/SpamQuarantine/preview.aspx?id=" + id + "&uid=" + uid, digest );
			}

			// The next digest starts where this one ended: nothing new, no mail.
			Assert.Empty( Mails( QuarantineDigest() ) );
		}

		[Fact]
		public void AnIncludeListTakesInTheAliasesOfTheUsersItNames()
		{
			Quarantine( "alice@corp.example", "Offer for Alice" );
			Quarantine( "a.smith@corp.example", "Offer for her alias" );

			// Naming only the primary address, and naming it together with its alias, must each
			// give a single digest that holds both items.
			foreach( string[] list in new[] { new[] { "alice@corp.example" }, new[] { "alice@corp.example", "a.smith@corp.example" } } )
			{
				Dictionary<string, string> mails = Mails( QuarantineDigest( "LastSentQuarDigest", HourAgo, "UserQuarUseUsersInList", "1", "QuarantineUserList", list ) );

				// Assert.Single also proves that no separate digest went to the alias.
				string digest = Assert.Single( mails ).Value;
				Assert.Contains( "Offer for Alice", digest );
				Assert.Contains( "Offer for her alias", digest );
			}
		}

		/// <summary>Writes the report store: each record as days ago, sender, recipient, subject, reason.</summary>
		private void SpamRecords( params object[] records )
		{
			StringBuilder text = new StringBuilder();
			// Values are read five at a time, so the argument count must be a multiple of five.
			// For example, 1 becomes a timestamp one day back in invariant yyyy-MM-dd HH:mm:ss,
			// followed by the sender, recipient, subject and reason, all tab-separated.
			for( int i = 0; i < records.Length; i += 5 )
				text.AppendLine( string.Join( "\t", DateTime.Now.AddDays( -( int ) records[ i ] ).ToString( "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture ), records[ i + 1 ], records[ i + 2 ], records[ i + 3 ], records[ i + 4 ] ) );
			// The whole store is replaced, so each test sees only its own records.
			File.WriteAllText( Path.Combine( m_host.StandInDir, "spamrecords.txt" ), text.ToString() );
		}

		private Dictionary<string, string> SpamDigests( params object[] settings )
		{
			// Lets the plug-in's own first tick pass before it is configured.
			m_host.FireTimer( SPAM_DIGEST, "CheckDigestSchedule" );
			// Base settings for both digests, with the local domain, the admin address and the
			// parts to include; the test's own pairs, such as which digest is active, are appended
			// after them.
			m_host.Configure( new object[] { "LocalDomains", new[] { "corp.example" }, "Administrator", "admin@corp.example",
				"AdminDigest.ADMIN_BUMPER", "10", "UserDigest.USER_BUMPER", "10", "UserDigest.INCLUDE_SPAMLIST", "1",
				"AdminDigest.INCLUDE_TOTALS", "1", "AdminDigest.INCLUDE_SPAMDIST", "1" }.Concat( settings ).ToArray() );
			string pickup = m_host.NewPickupFolder();
			try
			{
				m_host.FireTimer( SPAM_DIGEST, "CheckDigestSchedule" );
			}
			finally
			{
				// Both digests are deactivated in finally, so ticks in other tests send nothing.
				m_host.Configure( "AdminDigest.ADMIN_ACTIVE", "0", "UserDigest.USER_ACTIVE", "0" );
			}
			return Mails( pickup );
		}

		[Fact]
		public void TheAdminDigestCountsTheRecordsOfItsRange()
		{
			// The last record is 6 * 366 = 2196 days old and outside the digest's range, so the
			// totals count 3 records: 2 from keyword checking and 1 from Bayesian analysis.
			SpamRecords( 1, "a@spam.example", "bob@corp.example", "Watches", "Keyword checking",
				2, "b@spam.example", "alice@corp.example", "Pills", "Keyword checking",
				3, "c@spam.example", "bob@corp.example", "Loans", "Bayesian analysis",
				6 * 366, "d@spam.example", "bob@corp.example", "Too old", "Bayesian analysis" );

			string digest = Assert.Single( SpamDigests( "AdminDigest.ADMIN_ACTIVE", "1" ) ).Value;

			Assert.Contains( "x-receiver: admin@corp.example", digest );
			Assert.Contains( "Total: 3", digest );
			Assert.Contains( "Keyword checking: 2", digest );
			Assert.Contains( "Bayesian analysis: 1", digest );
		}

		[Fact]
		public void UserDigestsGroupADirectoryUsersAddressesAndHonourTheUserLists()
		{
			SpamRecords( 1, "a@spam.example", "bob@corp.example", "Watches", "Keyword checking",
				1, "b@spam.example", "robert@corp.example", "Pills", "Bayesian analysis",
				1, "c@spam.example", "alice@corp.example", "Loans", "Keyword checking",
				1, "d@spam.example", "someone@partner.example", "Elsewhere", "Keyword checking" );

			// Exclude list: everyone but Alice, with Bob's aliases in his one digest.
			Dictionary<string, string> mails = SpamDigests( "UserDigest.USER_ACTIVE", "1", "UserDigest.INCLUDE_USERSLIST", "0", "UsersList", new[] { "alice@corp.example" } );
			// Exactly one receiver: the alias's record joins the primary address's digest, while
			// the excluded user and the other domain get none.
			Assert.Equal( new[] { "bob@corp.example" }, mails.Keys );
			Assert.Contains( "Watches", mails[ "bob@corp.example" ] );
			Assert.Contains( "Pills", mails[ "bob@corp.example" ] );
			Assert.DoesNotContain( "Loans", mails[ "bob@corp.example" ] );

			// Include list: Alice alone.
			mails = SpamDigests( "UserDigest.USER_ACTIVE", "1", "UserDigest.INCLUDE_USERSLIST", "1", "UsersList", new[] { "alice@corp.example" } );
			Assert.Equal( new[] { "alice@corp.example" }, mails.Keys );
			Assert.Contains( "Loans", mails[ "alice@corp.example" ] );

			// Without a directory each local address gets its own digest; other domains none.
			string ldif = Path.Combine( m_host.StandInDir, "directory.ldif" );
			// Moving the directory file aside makes the plug-in run without a directory; finally
			// moves it back for the other tests.
			File.Move( ldif, ldif + ".off" );
			try
			{
				mails = SpamDigests( "UserDigest.USER_ACTIVE", "1", "UserDigest.INCLUDE_USERSLIST", "0", "UsersList", new[] { "alice@corp.example" } );
			}
			finally
			{
				File.Move( ldif + ".off", ldif );
			}
			// The keys are sorted because dictionary order is not part of the check. The alias now
			// gets its own digest, and the excluded user still gets none.
			Assert.Equal( new[] { "bob@corp.example", "robert@corp.example" }, mails.Keys.OrderBy( k => k ) );
			Assert.Contains( "Pills", mails[ "robert@corp.example" ] );
			Assert.DoesNotContain( "Pills", mails[ "bob@corp.example" ] );
		}

		/// <summary>
		/// The tables that ReportingDatabase.Processed writes to; each processed mail, with the
		/// default module, adds one row to each of them.
		/// </summary>
		private static readonly string[] TABLES = { "meces_processed", "meces_spam", "meces_malware", "meces_emailusers" };

		[Fact]
		public void ThePurgeDeletesOnlyRowsOlderThanTheRetentionAndOnlyWhenDeploying()
		{
			// A fresh database file for this test; disposing it closes the connection.
			using( ReportingDatabase db = new ReportingDatabase( m_host, "purge.fdb" ) )
			{
				// One mail three months back and one a day back, so each of the four tables starts
				// with 2 rows.
				db.Processed( DateTime.Now.AddMonths( -3 ) );
				db.Processed( DateTime.Now.AddDays( -1 ) );
				// With a retention of 2 only the older mail is due for purging; a centralization
				// setting of None is the case where the host is not deploying.
				m_host.Configure( "Centralization.Reporting", "None", "Reporting.RetentionPeriod", "2", "Reporting.DatabaseType", "Firebird", "Reporting.FirebirdPath", db.File );

				m_host.FireTimer( "SelraNix.ML.DB.Maint.DBMaintClass", "CheckDBMaintenance" );
				// Not deploying: nothing is purged, and every table keeps both rows.
				Assert.All( TABLES, t => Assert.Equal( 2, Convert.ToInt32( db.Scalar( "SELECT COUNT(*) FROM \"" + t + "\"" ) ) ) );

				m_host.Configure( "Centralization.Reporting", "DeployTo" );
				m_host.FireTimer( "SelraNix.ML.DB.Maint.DBMaintClass", "CheckDBMaintenance" );
				// Deploying: the three-month-old mail's row goes from each table and the day-old
				// one stays.
				Assert.All( TABLES, t => Assert.Equal( 1, Convert.ToInt32( db.Scalar( "SELECT COUNT(*) FROM \"" + t + "\"" ) ) ) );
			}
		}
	}
}
