// Stand-in for the scanning engine's property bag (the MiddleMan COM enumerator) that hands a
// scanned item to the action plug-ins. An item's properties are kept in an XML file beside its raw
// message: one element per property, named after the type the plug-ins cast it to: <int>, <bool>,
// <string>, or <strings> holding <string> elements; the property's name is its "name" attribute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SelraNix.ML.MiddleMan
{
	public class PropertyBag : IMiddleManPropertyBagEnum
	{
		private readonly List<KeyValuePair<string, object>> m_properties = new List<KeyValuePair<string, object>>();
		private int m_next;

		public PropertyBag( string file )
		{
			foreach( XElement property in XDocument.Load( file ).Root.Elements() )
				m_properties.Add( new KeyValuePair<string, object>( ( string ) property.Attribute( "name" ), Read( property ) ) );
		}

		private static object Read( XElement property )
		{
			switch( property.Name.LocalName )
			{
				case "int": return int.Parse( property.Value, CultureInfo.InvariantCulture );
				case "bool": return bool.Parse( property.Value );
				case "strings": return property.Elements( "string" ).Select( s => s.Value ).ToArray();
				default: return property.Value;
			}
		}

		public void Reset()
		{
			m_next = 0;
		}

		public void Next( out string name, out object value )
		{
			name = m_next < m_properties.Count ? m_properties[ m_next ].Key : "";
			value = m_next < m_properties.Count ? m_properties[ m_next ].Value : null;
			m_next++;
		}

		/// <summary>
		/// Writes properties in the same form.
		/// </summary>
		public static void Save( string file, IDictionary properties )
		{
			XElement item = new XElement( "item" );
			foreach( DictionaryEntry property in properties )
			{
				object value = property.Value;
				string type = value is int ? "int" : value is bool ? "bool" : value is string[] ? "strings" : "string";
				item.Add( new XElement( type, new XAttribute( "name", property.Key ),
					value is string[] ? ( ( string[] ) value ).Select( s => new XElement( "string", s ) ) : ( object ) Convert.ToString( value, CultureInfo.InvariantCulture ) ) );
			}
			new XDocument( item ).Save( file );
		}
	}
}
