/*
 * Unit tests for three library pieces that run without the host: the filter definition's XML round
 * trip and its refusal of a DTD, address extraction from header-style strings, and building an
 * item from a property-bag enumerator. The nested bag replays fixed name/value rows so the item's
 * reading loop can be checked, and P is shorthand for one row.
 */
using System;
using System.Collections.Generic;
using SelraNix.ML;
using SelraNix.ML.Helpers;
using SelraNix.ML.MiddleMan;
using SelraNix.ML.Quar;
using SelraNix.ML.Quar.Base;
using Xunit;

namespace BackEnd.Tests
{
	public class LibraryTests
	{
		[Fact]
		public void FilterDefinitionRoundTripsAndRefusesDtd()
		{
			// Every field set here either gets checked after the round trip or simply rides along
			// with it; Plugin and ServerName are carried but not asserted.
			FilterDefinitionXML def = new FilterDefinitionXML { Sender = "spam@x.com", Subject = "win", Plugin = "3", UseCustomDateRange = true, CustomDateRange = 7, ServerName = "MX1" };
			def.Recipients.Add( "a@b.c" );
			FilterDefinitionXML back = FilterDefinitionXML.Deserialize( FilterDefinitionXML.Serialize( def ) );
			Assert.Equal( "spam@x.com", back.Sender );
			Assert.Equal( "win", back.Subject );
			Assert.Equal( 7, back.CustomDateRange );
			Assert.True( back.UseCustomDateRange );
			Assert.Equal( new[] { "a@b.c" }, back.Recipients );

			// An internal entity declared in the DOCTYPE would expand into Sender if the DTD were
			// processed; the test only requires that deserializing throws, with any exception
			// type.
			string withDtd = "<?xml version=\"1.0\"?><!DOCTYPE x [<!ENTITY e \"boom\">]><FilterDefinitionXML><Sender>&e;</Sender></FilterDefinitionXML>";
			Assert.ThrowsAny<Exception>( () => FilterDefinitionXML.Deserialize( withDtd ) );
		}

		[Fact]
		public void ExtractEmailAddressAcceptsNamedAndBareFormsAndRejectsOthers()
		{
			EmailHelper helper = new EmailHelper();
			Assert.Equal( "john@x.com", helper.ExtractEmailAddress( "\"John Smith\" <john@x.com>" ) );
			Assert.Null( helper.GetException() );
			Assert.Equal( "jane@y.org", helper.ExtractEmailAddress( "jane@y.org" ) );
			Assert.Equal( "john@x.com", helper.ExtractEmailAddress( "Smith, John (Sales) <john@x.com>" ) );

			// A rejected form gives an empty string; GetException holds only an exception behind a
			// failure, and a plain rejection throws none.
			Assert.Equal( "", helper.ExtractEmailAddress( "no..dots@x.com" ) );
			Assert.Equal( "", helper.ExtractEmailAddress( "two@at@x.com" ) );
			Assert.Equal( "", helper.ExtractEmailAddress( "John Smith" ) );
			Assert.Equal( "", helper.ExtractEmailAddress( "smith,john@x.com" ) );
			Assert.Null( helper.GetException() );
		}

		/// <summary>
		/// Replays the rows in order and, past the end, answers with an empty name and a null
		/// value, which is the end marker the item's reader is expected to stop at.
		/// </summary>
		class Bag : IMiddleManPropertyBagEnum
		{
			readonly List<KeyValuePair<string, object>> rows;
			int next;
			public Bag( params KeyValuePair<string, object>[] rows ) { this.rows = new List<KeyValuePair<string, object>>( rows ); }
			public void Reset() { next = 0; }
			public void Next( out string name, out object value )
			{
				if( next >= rows.Count ) { name = ""; value = null; return; }
				name = rows[ next ].Key; value = rows[ next ].Value; next++;
			}
		}

		static KeyValuePair<string, object> P( string k, object v ) { return new KeyValuePair<string, object>( k, v ); }

		[Fact]
		public void ItemCopiesTheBagUntilTheEmptyNameAndKeepsTheLaterValue()
		{
			Bag bag = new Bag( P( ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT, "first" ), P( ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION, 0x40 ),
				P( ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT, "second" ), P( "", null ), P( "after-end", "x" ) );
			bag.Next( out _, out _ );	// the item resets the bag before reading it

			Item item = new Item( bag );
			// Two entries, not three: the repeated subject key is overwritten, so the later value
			// wins, and the row after the empty name is never read.
			Assert.Equal( 2, item.Properties.Count );
			Assert.Equal( "second", item.Properties[ ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT ] );
			Assert.Equal( 0x40, item.Properties[ ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION ] );
			Assert.False( item.Properties.ContainsKey( "after-end" ) );
		}
	}
}
