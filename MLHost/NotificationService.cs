/*
 * Turns requests from remote callers into .eml files in a pickup folder by two routes, both ending
 * in Deliver. Messaging takes a message's raw bytes under an id, parses them when flushed or first
 * read, lets its headers be changed, then delivers it. Notifications resolves an XSLT template
 * against the caller's XML into a subject and body, adds attachments and X- properties, builds the
 * MIME tree and delivers it. Each subsystem object keeps its own ids and stores, so an id is only
 * valid on the object that issued it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

using MimeKit;
using SelraNix.ML.NS;

namespace ML.Svc
{
	/// <summary>
	/// The notification service. It builds RFC 822 messages and delivers each one as an .eml file
	/// in the mail pickup folder (the configured SMTP pickup folder, else Pickup under the product
	/// folder), which stands in for the SMTP server: the file starts with the envelope as
	/// "x-sender:" and "x-receiver:" lines. Templates are XSLT files under Templates, named after
	/// the last segment of their URL; the text they make of the notification's XML is the subject
	/// on its first line and the body after it.
	/// </summary>
	public class NotificationService : NotificationServices, MEC.NotificationServices.INotificationServices
	{
		private readonly ConfigurationService m_config;
		private readonly string m_productPath;

		public NotificationService( ConfigurationService config, string productPath )
		{
			m_config = config;
			m_productPath = productPath;
		}

		public override object InitializeLifetimeService()
		{
			// A null lease keeps the remoted object alive as long as the host runs, instead of
			// letting .NET Remoting drop it when the default lease ends.
			return null;
		}

		public override MessagingSubsystem GetMessaging()
		{
			// Each call makes a fresh subsystem, with ids starting again at 1.
			return new Messaging( this );
		}

		public override NotificationSubsystem GetNotifications()
		{
			return new Notifications( this );
		}

		internal string GetTemplateFile( string templateUrl )
		{
			// Example: "x/y/Welcome/" loses its trailing slash and keeps "Welcome", giving
			// Templates\Welcome.xslt. A URL with no '/' is used whole, because LastIndexOf gives
			// -1.
			string name = templateUrl.TrimEnd( '/' );
			return Path.Combine( m_productPath, "Templates", name.Substring( name.LastIndexOf( '/' ) + 1 ) + ".xslt" );
		}

		/// <summary>
		/// Writes the message into the pickup folder; throws when it cannot.
		/// </summary>
		internal void Deliver( MimeMessage message, MessageEnvelope envelope )
		{
			string folder = m_config.Get( "SMTPPickupFolder", Path.Combine( m_productPath, "Pickup" ) );
			Directory.CreateDirectory( folder );
			// A GUID name keeps files from colliding, and CreateNew throws rather than overwrite
			// if one ever does.
			using( FileStream file = new FileStream( Path.Combine( folder, Guid.NewGuid().ToString( "N" ) + ".eml" ), FileMode.CreateNew ) )
			{
				StringBuilder head = new StringBuilder();
				// The envelope holds the bare address of a sender written as "Name <address>".
				MailboxAddress sender;
				// A sender that will not parse is written exactly as given.
				head.Append( "x-sender: " ).Append( MailboxAddress.TryParse( envelope.Sender, out sender ) ? sender.Address : envelope.Sender ).Append( "\r\n" );
				foreach( string recipient in envelope.Recipients )
					head.Append( "x-receiver: " ).Append( recipient ).Append( "\r\n" );
				// ASCII encoding turns any non-ASCII character of an address into '?'.
				byte[] bytes = Encoding.ASCII.GetBytes( head.ToString() );
				file.Write( bytes, 0, bytes.Length );
				FormatOptions options = FormatOptions.Default.Clone();
				// CRLF line ends keep the MIME part consistent with the CRLF-ended envelope lines
				// written before it.
				options.NewLineFormat = NewLineFormat.Dos;
				message.WriteTo( options, file );
			}
		}

		private class Messaging : MessagingSubsystem
		{
			private readonly NotificationService m_service;
			/// <summary>
			/// A message is in m_raw while its bytes are still coming and in m_messages once
			/// parsed, never in both.
			/// </summary>
			private readonly Dictionary<int, MemoryStream> m_raw = new Dictionary<int, MemoryStream>();
			private readonly Dictionary<int, MimeMessage> m_messages = new Dictionary<int, MimeMessage>();
			private int m_last;

			public Messaging( NotificationService service )
			{
				m_service = service;
			}

			public override int CreateMessage()
			{
				lock( this )
				{
					// Pre-increment makes ids start at 1.
					m_raw[ ++m_last ] = new MemoryStream();
					return m_last;
				}
			}

			public override void Write( int message, byte[] data )
			{
				lock( this )
					m_raw[ message ].Write( data, 0, data.Length );
			}

			public override void Flush( int message )
			{
				lock( this )
				{
					MemoryStream raw = m_raw[ message ];
					// After this, Write and a second Flush on the same id throw, because the raw
					// stream is gone.
					m_raw.Remove( message );
					raw.Position = 0;
					m_messages[ message ] = MimeMessage.Load( raw );
				}
			}

			private MimeMessage Get( int message )
			{
				lock( this )
				{
					// Monitor locks are reentrant, so calling Flush while holding the lock does
					// not deadlock; any header call therefore parses pending bytes first.
					if( m_raw.ContainsKey( message ) )
						Flush( message );
					return m_messages[ message ];
				}
			}

			public override string GetHeader( int message, string name )
			{
				return Get( message ).Headers[ name ];
			}

			public override void SetHeader( int message, string name, string value )
			{
				Get( message ).Headers[ name ] = value;
			}

			public override void AddProperty( int message, string name, string value )
			{
				// Add keeps existing headers of the same name, whereas SetHeader replaces the
				// value.
				Get( message ).Headers.Add( "X-" + name, value );
			}

			public override void Submit( int message, MessageEnvelope envelope )
			{
				// Deliver runs outside the lock, and the message is removed only after it returns,
				// so a failed delivery leaves the message in place to submit again.
				m_service.Deliver( Get( message ), envelope );
				lock( this )
					m_messages.Remove( message );
			}
		}

		private class Notification
		{
			public string TemplateFile;
			/// <summary>
			/// Empty defaults mean a notification submitted without ResolveTemplates goes out with
			/// an empty subject and body.
			/// </summary>
			public string Subject = "";
			public string Body = "";
			public List<MimeEntity> Attachments = new List<MimeEntity>();
			public List<Header> Properties = new List<Header>();
		}

		private class Notifications : NotificationSubsystem
		{
			private readonly NotificationService m_service;
			private readonly List<Notification> m_notifications = new List<Notification>();

			public Notifications( NotificationService service )
			{
				m_service = service;
			}

			public override int CreateNotification( string templateUrl )
			{
				string file = m_service.GetTemplateFile( templateUrl );
				// A missing template fails here, before an id is issued.
				if( !File.Exists( file ) )
					throw new FileNotFoundException( "No template for " + templateUrl, file );
				lock( this )
				{
					m_notifications.Add( new Notification { TemplateFile = file } );
					// The id is the 1-based list position, which Get turns back into an index.
					// Entries are never removed, so earlier ids stay valid.
					return m_notifications.Count;
				}
			}

			private Notification Get( int notification )
			{
				lock( this )
					return m_notifications[ notification - 1 ];
			}

			public override void AddAttachment( int notification, string contentType, string name, byte[] data )
			{
				MimeEntity part;
				ContentType type = ContentType.Parse( contentType );
				// A message/rfc822 attachment is parsed and embedded as a message; any other type
				// carries the bytes as they are.
				if( type.IsMimeType( "message", "rfc822" ) )
					part = new MessagePart { Message = MimeMessage.Load( new MemoryStream( data ) ) };
				else
					part = new MimePart( type ) { Content = new MimeContent( new MemoryStream( data ) ) };
				part.ContentDisposition = new ContentDisposition( ContentDisposition.Attachment ) { FileName = name };
				Get( notification ).Attachments.Add( part );
			}

			public override void AddProperty( int notification, string name, string value )
			{
				Get( notification ).Properties.Add( new Header( "X-" + name, value ) );
			}

			public override void ResolveTemplates( int notification, string xml )
			{
				Notification n = Get( notification );
				XslCompiledTransform transform = new XslCompiledTransform();
				// The template is loaded and compiled again on each call.
				transform.Load( n.TemplateFile );
				StringWriter text = new StringWriter();
				using( XmlReader reader = XmlReader.Create( new StringReader( xml ) ) )
					transform.Transform( reader, null, text );
				// Example: output "\n Hi there\r\nLine1\r\nLine2" has its leading whitespace
				// trimmed. The first line "Hi there\r" is trimmed to the subject "Hi there", and
				// the body is "Line1\r\nLine2". Output with no '\n' becomes the whole subject and
				// leaves the body empty.
				string resolved = text.ToString().TrimStart();
				int end = resolved.IndexOf( '\n' );
				n.Subject = ( end < 0 ? resolved : resolved.Substring( 0, end ) ).Trim();
				n.Body = end < 0 ? "" : resolved.Substring( end + 1 );
			}

			public override void Submit( int notification, MessageEnvelope envelope )
			{
				Notification n = Get( notification );
				MimeMessage message = new MimeMessage();
				// MailboxAddress.Parse throws on an address it cannot parse, so one bad recipient
				// stops the whole submission.
				message.From.Add( MailboxAddress.Parse( envelope.Sender ) );
				foreach( string recipient in envelope.Recipients )
					message.To.Add( MailboxAddress.Parse( recipient ) );
				message.Subject = n.Subject;
				message.Date = DateTimeOffset.Now;
				message.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId();
				foreach( Header property in n.Properties )
					message.Headers.Add( property );

				TextPart body = new TextPart( "plain" ) { Text = n.Body };
				if( n.Attachments.Count == 0 )
					message.Body = body;
				else
				{
					// Any delivery-status attachment makes the message a multipart/report of type
					// delivery-status; otherwise it is multipart/mixed. Either way, the text body
					// comes first.
					Multipart multipart = n.Attachments.Exists( a => a.ContentType.IsMimeType( "message", "delivery-status" ) )
						? new MultipartReport( "delivery-status" ) : new Multipart( "mixed" );
					multipart.Add( body );
					foreach( MimeEntity attachment in n.Attachments )
						multipart.Add( attachment );
					message.Body = multipart;
				}
				m_service.Deliver( message, envelope );
			}
		}
	}
}
