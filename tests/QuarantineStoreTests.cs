/*
 * Tests of the quarantine store reached through the host's IQuar object: adding items, reading
 * their owners and data, and searching through snapshots. They also cover deleting and approving
 * per owner, retention and saved-search purges driven by firing the host's timers, the store info
 * commands, and persistence across a restart. Add builds the item properties and streams a small
 * raw message in, and Search wraps the snapshot-then-generate order the searches use. Unique
 * suffixes keep results apart from items that other tests leave in the shared host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SelraNix.ML.Quar;
using SelraNix.ML.Quar.Base;
using Xunit;

namespace BackEnd.Tests
{
	[Collection( "Host" )]
	public class QuarantineStoreTests
	{
		private readonly HostFixture m_host;
		private readonly IQuar m_quar;

		public QuarantineStoreTests( HostFixture host )
		{
			m_host = host;
			// Looked up once per test instance; the restart test keeps using this same reference
			// after restarting the host.
			m_quar = host.Get<IQuar>( "Quar.rem" );
		}

		private static string Mail( string subject )
		{
			return "From: spam@x.example\r\nTo: a@y.example\r\nSubject: " + subject + "\r\nX-GFIME-MASPAM: SPAM\r\n\r\nCheap offer inside\r\n";
		}

		/// <summary>
		/// Quarantines a message for the recipients and returns its item id.
		/// </summary>
		private string Add( string subject, string sender, int module, DateTime received, params string[] recipients )
		{
			// Recipients are joined with semicolons for the recipient field while the array itself
			// is passed as the owners; the received time fills both date arguments and each item
			// gets a fresh Message-ID.
			QuarItemProps props = QuarItemProps.CreateQuarItemProps( "<" + Guid.NewGuid() + "@x>", string.Join( ";", recipients ), sender, subject, "Blocked by keyword", module, received, received, "mx1" );
			// The item id is chosen by the caller here; the file-based add below sets none and
			// finds its item by searching instead.
			props.itemid = Guid.NewGuid().ToString();
			m_quar.AddQuarItem( recipients, props, new MemoryStream( Encoding.ASCII.GetBytes( Mail( subject ) ) ) );
			return props.itemid;
		}

		private static string Unique( string text )
		{
			return text + Guid.NewGuid().ToString( "N" ).Substring( 0, 8 );
		}

		private IQuarSnapshot Search( Filter filter )
		{
			IQuarSnapshot snapshot = m_quar.GetQuarSnapshot( 2 );
			snapshot.Generate( filter );
			return snapshot;
		}

		private static string[] Ids( IQuarSnapshot snapshot )
		{
			// Ids are sorted so that comparisons do not depend on the snapshot's order.
			return snapshot.GetIDList().Select( i => i.Key ).OrderBy( i => i ).ToArray();
		}

		[Fact]
		public void AnItemAddedFromAStreamOrAFileReadsBackWithItsOwnersAndData()
		{
			// Milliseconds are passed, but the expected dtrec has none, so the store keeps whole
			// seconds; owners come back lowercased and the server name uppercased.
			string fromStream = Add( "Stream offer", "s@x.example", 3, new DateTime( 2026, 5, 1, 10, 0, 0, 500 ), "Ann@y.example", "bob@y.example" );
			QuarItemProps props = m_quar.GetQuarItemProps( fromStream );
			Assert.Equal( "Stream offer", props.itemsubject );
			Assert.Equal( "MX1", props.itemservername );
			Assert.Equal( new DateTime( 2026, 5, 1, 10, 0, 0 ), props.dtrec );
			Assert.True( props.itemidshort > 0 );
			Assert.Equal( new[] { "ann@y.example", "bob@y.example" }, m_quar.GetQuarItemUsers( fromStream ).Select( m_quar.GetUserAddress ).OrderBy( a => a ) );
			// The first owner returned is ann, who was listed first, so owners are expected back
			// in the order they were added.
			Assert.Equal( m_quar.GetUserId( "ann@y.example" ), m_quar.GetQuarItemUsers( fromStream )[ 0 ] );
			Assert.Contains( "MX1", m_quar.GetAllServernames() );

			string raw = Path.Combine( m_host.ProductPath, Guid.NewGuid() + ".eml" );
			File.WriteAllText( raw, Mail( "File offer" ) );
			QuarItemProps fileProps = QuarItemProps.CreateQuarItemProps( "<f@x>", "c@y.example", "s@x.example", "File offer", "r", 3, DateTime.Now, DateTime.Now, "mx2" );
			m_quar.AddQuarItem( new[] { "c@y.example" }, fileProps, raw );
			// A filter takes a field name and a low and a high bound, and equal bounds select one
			// value; MX2 matches because the server name was uppercased when it was added.
			string fromFile = Search( new Filter( "itemservername", "MX2", "MX2" ) ).GetIDList().Single().Key;
			Stream data;
			m_quar.GetItemData( fromFile, out data );
			Assert.Equal( Mail( "File offer" ), new StreamReader( data ).ReadToEnd() );
			// The caller owns the returned stream and closes it here.
			data.Close();
		}

		[Fact]
		public void SearchesFindBySenderSubjectDateUserAndModuleAndPageThroughTheResult()
		{
			string sender = Unique( "promo" ) + "@x.example";
			string word = Unique( "Lotto" );
			string user = Unique( "u" ) + "@y.example";
			DateTime day = new DateTime( 2025, 3, 10 );
			string a = Add( "Big " + word + " win", sender, 41, day.AddHours( 9 ), user );
			string b = Add( "Your " + word.ToLower(), sender, 42, day.AddHours( 12 ), user, "other@y.example" );
			string c = Add( "Unrelated", "else@x.example", 41, day.AddDays( 1 ), "other@y.example" );

			// The uppercased sender still matches both items, so sender search ignores case.
			Assert.Equal( new[] { a, b }.OrderBy( i => i ), Ids( Search( new Filter( "itemsender", sender.ToUpper(), sender.ToUpper() ) ) ) );
			// The mixed-case word also matches b, whose subject holds it lowercased.
			Assert.Equal( new[] { a, b }.OrderBy( i => i ), Ids( Search( new Filter( "itemsubject", word, word ) ) ) );
			string userId = m_quar.GetUserId( user );
			Assert.Equal( new[] { a, b }.OrderBy( i => i ), Ids( Search( new Filter( "itemuser", userId, userId ) ) ) );
			// Bounds are given as sortable timestamps from 9:00 to 23:00 of the day. a, received
			// at exactly 9:00, is excluded, so the lower bound is expected to be exclusive; c, on
			// the next day, is outside.
			Assert.Equal( new[] { b }, Ids( Search( new Filter( "itemdtrec", day.AddHours( 9 ).ToString( "s" ), day.AddHours( 23 ).ToString( "s" ) ) ) ) );
			// Module 41 takes in c and leaves out b, which has module 42; a is not checked.
			Assert.Contains( c, Ids( Search( new Filter( "itemmodule", "41", "41" ) ) ) );
			Assert.DoesNotContain( b, Ids( Search( new Filter( "itemmodule", "41", "41" ) ) ) );

			IQuarSnapshot both = m_quar.GetQuarSnapshot( 2 );
			// GenerateSnapshotAND keeps only items that match every filter: only b has the word,
			// module 42 and the user.
			QuarSnapshot.GenerateSnapshotAND( both, new[] { new Filter( "itemsubject", word, word ), new Filter( "itemmodule", "42", "42" ), new Filter( "itemuser", userId, userId ) } );
			Assert.Equal( new[] { b }, Ids( both ) );

			IQuarSnapshot all = m_quar.GetQuarSnapshot( 2 );
			// Generate with several filters takes their union: the user's a and b plus the other
			// user's b and c give three distinct items, or more if earlier tests left items for
			// that address.
			all.Generate( new[] { new Filter( "itemuser", userId, userId ), new Filter( "itemuser", m_quar.GetUserId( "other@y.example" ), m_quar.GetUserId( "other@y.example" ) ) } );
			Assert.True( all.TotalItems >= 3 );
			IQuarSnapshot page = Search( new Filter( "itemsender", sender, sender ) );
			Assert.Equal( 1, page.Pages );
			// Both items fit on one page, and the default order puts b, received later, first.
			Assert.Equal( new[] { b, a }, page.GetPage( 1 ).Select( p => p.itemid ) );
			// A page number past Pages throws ApplicationException.
			Assert.Throws<ApplicationException>( () => page.GetPage( 2 ) );
			// Sorting by subject puts Big before Your, reversing the order.
			page.Sort( "itemsubject" );
			Assert.Equal( new[] { a, b }, page.GetPage( 1 ).Select( p => p.itemid ) );
		}

		[Fact]
		public void DeletingForOneOwnerKeepsTheItemForTheOthersAndDeletingForAllRemovesIt()
		{
			string item = Add( "Shared", "s@x.example", 3, DateTime.Now, "one@y.example", "two@y.example" );
			string one = m_quar.GetUserId( "one@y.example" );
			// Removing one owner returns true and keeps the item for the other; repeating it for
			// the same owner returns false.
			Assert.True( m_quar.DeleteQuarItem( item, one ) );
			Assert.Equal( new[] { m_quar.GetUserId( "two@y.example" ) }, m_quar.GetQuarItemUsers( item ) );
			Assert.False( m_quar.DeleteQuarItem( item, one ) );

			// A null owner deletes the item for everyone: afterwards the props carry a null id,
			// the users and the data stream are null, and a second delete returns false.
			Assert.True( m_quar.DeleteQuarItem( item, null ) );
			Assert.Null( m_quar.GetQuarItemProps( item ).itemid );
			Assert.Null( m_quar.GetQuarItemUsers( item ) );
			Stream data;
			m_quar.GetItemData( item, out data );
			Assert.Null( data );
			Assert.False( m_quar.DeleteQuarItem( item, null ) );
		}

		[Fact]
		public void ApprovingResendsTheMessageWithTheHeaderRenamedAndRemovesTheItemOrTheOwner()
		{
			string pickup = m_host.NewPickupFolder();
			string item = Add( "Approve me", "s@x.example", 3, DateTime.Now, "p@y.example", "q@y.example" );
			object output;
			// approveuser resends the message to that one owner only, renames the spam header to
			// its approved form and drops that owner from the item.
			Assert.True( m_quar.ExecCommand( "approveuser", item, m_quar.GetUserId( "q@y.example" ), out output ) );
			string eml = Directory.GetFiles( pickup ).Single();
			Assert.Equal( new[] { "q@y.example" }, HostServicesTests.ReadEnvelope( eml, "x-receiver" ) );
			Assert.Equal( new[] { "s@x.example" }, HostServicesTests.ReadEnvelope( eml, "x-sender" ) );
			Assert.Contains( "X-APPROVEDSPAM: SPAM", File.ReadAllText( eml ) );
			Assert.DoesNotContain( "X-GFIME-MASPAM", File.ReadAllText( eml ) );
			Assert.Equal( new[] { m_quar.GetUserId( "p@y.example" ) }, m_quar.GetQuarItemUsers( item ) );

			// approveall sends to the remaining owner, making two files in the pickup folder, and
			// removes the item; a second call returns false.
			Assert.True( m_quar.ExecCommand( "approveall", item, null, out output ) );
			Assert.Equal( 2, Directory.GetFiles( pickup ).Length );
			Assert.Null( m_quar.GetQuarItemProps( item ).itemid );
			Assert.False( m_quar.ExecCommand( "approveall", item, null, out output ) );
		}

		[Fact]
		public void RetentionDeletesOnlyTheItemsOlderThanTheRetentionPeriod()
		{
			// Retention of 2 days; 49 clock firings move the store's hourly clock past 48 hours,
			// so the item added before them is old and the one added after is recent.
			m_host.Configure( "QuarantineRetentionDays", 2 );
			string old = Add( "Old", "s@x.example", 3, DateTime.Now, "r@y.example" );
			m_host.FireTimer( "SelraNix.ML.Quar.Quar", "clockTimer_Elapsed", 49 );
			string recent = Add( "Recent", "s@x.example", 3, DateTime.Now, "r@y.example" );

			object output;
			// runretentionnow applies retention at once instead of waiting for its timer.
			Assert.True( m_quar.ExecCommand( "runretentionnow", null, null, out output ) );
			Assert.Null( m_quar.GetQuarItemProps( old ).itemid );
			Assert.Equal( recent, m_quar.GetQuarItemProps( recent ).itemid );
		}

		[Fact]
		public void ASavedSearchWithAutoPurgeDeletesOnlyItsOldMatches()
		{
			string word = Unique( "jackpot" );
			string oldMatch = Add( "Free " + word, "s@x.example", 3, DateTime.Now, "r@y.example" );
			string oldOther = Add( "Meeting notes", "s@x.example", 3, DateTime.Now, "r@y.example" );
			// 25 clock hours separate the two old items from the newer match.
			m_host.FireTimer( "SelraNix.ML.Quar.Quar", "clockTimer_Elapsed", 25 );
			string newMatch = Add( "More " + word, "s@x.example", 3, DateTime.Now, "r@y.example" );
			// Two saved searches: folder1 matches the word with auto-purge at an interval of 1,
			// while today has auto-purge on but no definition. Only the old match is expected to
			// go; the old non-match and the newer match stay.
			m_host.Configure( "SpamSearchFolders", new[] { "folder1", "today" },
				"SpamSearchFolder.folder1.Definition", FilterDefinitionXML.Serialize( new FilterDefinitionXML { Subject = word } ),
				"SpamSearchFolder.folder1.AutoPurgeEnabled", true, "SpamSearchFolder.folder1.AutoPurgeInterval", 1,
				"SpamSearchFolder.today.AutoPurgeEnabled", true );

			// Fires the saved-search retention timer once.
			m_host.FireTimer( "SelraNix.ML.Quar.Quar", "retentionSFTimer_Elapsed", 1 );
			Assert.Null( m_quar.GetQuarItemProps( oldMatch ).itemid );
			Assert.Equal( oldOther, m_quar.GetQuarItemProps( oldOther ).itemid );
			Assert.Equal( newMatch, m_quar.GetQuarItemProps( newMatch ).itemid );
		}

		[Fact]
		public void TheClockTicksHourlyAndQuarinfoReportsTheStore()
		{
			int clock = m_quar.GetClockTime();
			m_host.FireTimer( "SelraNix.ML.Quar.Quar", "clockTimer_Elapsed", 1 );
			// Each clock-timer firing adds one to the store's clock, while IncClockTime called
			// through the client is refused with ApplicationException.
			Assert.Equal( clock + 1, m_quar.GetClockTime() );
			Assert.Throws<ApplicationException>( () => m_quar.IncClockTime() );

			Add( "Counted", "s@x.example", 3, DateTime.Now, "r@y.example" );
			object output;
			Assert.True( m_quar.ExecCommand( "quarinfo", null, null, out output ) );
			// quarinfo hands back an IQuarInfo whose database is expected under Quarantine in the
			// product path.
			IQuarInfo info = ( IQuarInfo ) output;
			Assert.True( info.GetDriveFreeSpace() > 0 );
			Assert.True( info.GetNumberItems() > 0 );
			Assert.Equal( Path.Combine( m_host.ProductPath, "Quarantine", "quarantine.edb" ), info.GetDBPath() );
			Assert.True( m_quar.ExecCommand( "runretentionnow", null, null, out output ) );
			DateTime next = info.GetNextRetentionTime();
			// After a manual retention run, the next one is expected two hours later, with a
			// minute's tolerance.
			Assert.InRange( next, DateTime.Now.AddMinutes( 119 ), DateTime.Now.AddMinutes( 120 ) );
			// indexcount with an index name returns that index's entry count as an int.
			Assert.True( m_quar.ExecCommand( "indexcount", "itemidshort", null, out output ) );
			Assert.True( ( int ) output > 0 );
		}

		[Fact]
		public void ARestartKeepsTheItemsAndTheClock()
		{
			string item = Add( "Kept", "s@x.example", 3, DateTime.Now, "k@y.example" );
			int clock = m_quar.GetClockTime();
			// After the restart, the same m_quar reference still answers, and both the item and
			// the clock value survive.
			m_host.Restart();
			Assert.Equal( "Kept", m_quar.GetQuarItemProps( item ).itemsubject );
			Assert.Equal( clock, m_quar.GetClockTime() );
			object output;
			Assert.True( m_quar.ExecCommand( "useritemcount", m_quar.GetUserId( "k@y.example" ), null, out output ) );
			// useritemcount returns a long, so the expected value is written as 1L.
			Assert.Equal( 1L, output );
		}
	}
}
