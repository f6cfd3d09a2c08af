// Stand-in for the product's native COM MIME library (mimecom) behind LANDETRO.MimeCOM: a message
// loaded from a COM stream is parsed with MimeKit, and its parts answer as mimecom's entities do.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace LANDETRO.MimeCOM
{
	public interface IMimeMessage
	{
		void Load( IStream stream );
	}

	public interface IMimeEntity
	{
		/// <summary>The header's fields of that name, or null without one.</summary>
		MimeHeaderField[] GetHeader( string name );
		bool IsMultipart { get; }
		string FileName { get; }
		/// <summary>The decoded content, as a COM stream.</summary>
		object GetData();
		string Charset { get; }
		string ContentType { get; }
		object Children { get; }
	}

	public class MimeHeaderField
	{
		public string Value { get; internal set; }
	}

	public class MimeEntityCollectionClass
	{
		private readonly IMimeEntity[] m_entities;

		internal MimeEntityCollectionClass( IMimeEntity[] entities )
		{
			m_entities = entities;
		}

		public int Length { get { return m_entities.Length; } }

		public IMimeEntity this[ int index ] { get { return m_entities[ index ]; } }
	}

	public class MimeEntityClass : IMimeEntity
	{
		protected MimeKit.MimeEntity m_entity;
		protected MimeKit.HeaderList m_headers;

		internal MimeEntityClass( MimeKit.MimeEntity entity, MimeKit.HeaderList headers )
		{
			m_entity = entity;
			m_headers = headers;
		}

		public MimeHeaderField[] GetHeader( string name )
		{
			MimeHeaderField[] fields = m_headers.Where( h => string.Equals( h.Field, name, StringComparison.OrdinalIgnoreCase ) ).Select( h => new MimeHeaderField { Value = h.Value } ).ToArray();
			return fields.Length == 0 ? null : fields;
		}

		public bool IsMultipart { get { return m_entity is MimeKit.Multipart; } }

		public string FileName { get { return m_entity is MimeKit.MimePart ? ( ( MimeKit.MimePart ) m_entity ).FileName : null; } }

		public object GetData()
		{
			MemoryStream content = new MemoryStream();
			if( m_entity is MimeKit.MimePart && ( ( MimeKit.MimePart ) m_entity ).Content != null )
				( ( MimeKit.MimePart ) m_entity ).Content.DecodeTo( content );
			else if( m_entity is MimeKit.MessagePart )
				( ( MimeKit.MessagePart ) m_entity ).Message.WriteTo( content );
			content.Position = 0;
			return new StreamHelper.ManagedIStream( content );
		}

		public string Charset { get { return m_entity.ContentType.Charset; } }

		public string ContentType { get { return m_entity.ContentType.MimeType; } }

		public object Children
		{
			get
			{
				MimeKit.Multipart multipart = m_entity as MimeKit.Multipart;
				return multipart == null ? null : new MimeEntityCollectionClass( multipart.Select( e => ( IMimeEntity ) new MimeEntityClass( e, e.Headers ) ).ToArray() );
			}
		}
	}

	/// <summary>A message: its own headers, and the entity of its body.</summary>
	public class MimeMessageClass : MimeEntityClass, IMimeMessage
	{
		public MimeMessageClass()
			: base( null, new MimeKit.HeaderList() )
		{
		}

		public void Load( IStream stream )
		{
			IStream source = stream;
			MemoryStream data = new MemoryStream();
			byte[] buffer = new byte[ 64 * 1024 ];
			IntPtr read = Marshal.AllocHGlobal( sizeof( int ) );
			try
			{
				int count;
				do
				{
					source.Read( buffer, buffer.Length, read );
					count = Marshal.ReadInt32( read );
					data.Write( buffer, 0, count );
				} while( count > 0 );
			}
			finally
			{
				Marshal.FreeHGlobal( read );
			}
			data.Position = 0;
			MimeKit.MimeMessage message = MimeKit.MimeMessage.Load( data );
			m_entity = message.Body ?? new MimeKit.TextPart( "plain" ) { Text = "" };
			m_headers = message.Headers;
		}
	}
}
