using System;
using System.Collections.Generic;

namespace SelraNix.ML.NS
{
	/// <summary>
	/// Who a message is submitted from and to. It travels by value to the notification service.
	/// </summary>
	[Serializable]
	public class MessageEnvelope
	{
		private List<string> m_recipients = new List<string>();

		public string Sender { get; set; }

		public void AddRecipient( string recipient )
		{
			m_recipients.Add( recipient );
		}

		public string[] Recipients
		{
			get { return m_recipients.ToArray(); }
		}
	}

	/// <summary>
	/// Raw messages, by handle: the bytes of an RFC 822 message are written, then headers can be
	/// read and replaced before the message is submitted.
	/// </summary>
	public abstract class MessagingSubsystem : MarshalByRefObject
	{
		public abstract int CreateMessage();

		public abstract void Write( int message, byte[] data );

		/// <summary>
		/// Ends the raw bytes of the message.
		/// </summary>
		public abstract void Flush( int message );

		public abstract string GetHeader( int message, string name );

		/// <summary>
		/// Replaces the header; an empty value blanks it.
		/// </summary>
		public abstract void SetHeader( int message, string name, string value );

		public abstract void AddProperty( int message, string name, string value );

		/// <summary>
		/// Delivers the message; throws when it cannot.
		/// </summary>
		public abstract void Submit( int message, MessageEnvelope envelope );
	}

	/// <summary>
	/// Notifications, by handle: a template whose subject and body come from the XML given to
	/// ResolveTemplates, with attachments and properties.
	/// </summary>
	public abstract class NotificationSubsystem : MarshalByRefObject
	{
		/// <summary>
		/// The template is named by the last segment of its URL.
		/// </summary>
		public abstract int CreateNotification( string templateUrl );

		public abstract void AddAttachment( int notification, string contentType, string name, byte[] data );

		public abstract void AddProperty( int notification, string name, string value );

		public abstract void ResolveTemplates( int notification, string xml );

		/// <summary>
		/// Delivers the notification; throws when it cannot.
		/// </summary>
		public abstract void Submit( int notification, MessageEnvelope envelope );
	}

	/// <summary>
	/// The notification service the service host publishes.
	/// </summary>
	public abstract class NotificationServices : MarshalByRefObject
	{
		public static object CreateInstance()
		{
			return new MEC.RemotingActivator().GetObject( typeof( NotificationServices ) );
		}

		public abstract MessagingSubsystem GetMessaging();

		public abstract NotificationSubsystem GetNotifications();
	}
}
