/*
 * MessageObject gets a MessagingSubsystem from the remote notification service and creates one
 * message on it. Each later call passes that message ID, so writes, headers, properties and Submit
 * all act on the same message.
 */
using System;
using SelraNix.ML.NS;

namespace MEC.NotificationServices
{
	/// <summary>
	/// The notification service, as remote clients reach it.
	/// </summary>
	public interface INotificationServices
	{
		MessagingSubsystem GetMessaging();
	}

	/// <summary>
	/// One raw message submitted through the notification service.
	/// </summary>
	public class MessageObject : IDisposable
	{
		private MessagingSubsystem m_messaging;
		private int m_id;

		public MessageObject()
		{
			// Throws RemotingException when no well-known client type is registered for
			// INotificationServices.
			INotificationServices ns = ( INotificationServices ) new RemotingActivator().GetObject( typeof( INotificationServices ) );
			m_messaging = ns.GetMessaging();
			m_id = m_messaging.CreateMessage();
		}

		public void Write( byte[] data )
		{
			m_messaging.Write( m_id, data );
		}

		public void Flush()
		{
			m_messaging.Flush( m_id );
		}

		public string this[ string header ]
		{
			get { return m_messaging.GetHeader( m_id, header ); }
			set { m_messaging.SetHeader( m_id, header, value ); }
		}

		public void AddProperty( string name, string value )
		{
			m_messaging.AddProperty( m_id, name, value );
		}

		public void Submit( MessageEnvelope envelope )
		{
			m_messaging.Submit( m_id, envelope );
		}

		/// <summary>
		/// Only drops the reference and makes no call to the subsystem; any later use of this
		/// object throws NullReferenceException.
		/// </summary>
		public void Dispose()
		{
			m_messaging = null;
		}
	}
}
