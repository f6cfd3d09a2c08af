/*
 * NotificationObject creates a notification from a template URL on the notification service's
 * NotificationSubsystem and keeps its ID for every later call. AttachmentObject, made only through
 * AddAttachment, buffers bytes in memory and hands them to that same notification ID when flushed.
 */
using System;
using System.IO;

namespace SelraNix.ML.NS
{
	/// <summary>
	/// One notification built from a template of the notification service.
	/// </summary>
	public class NotificationObject : IDisposable
	{
		private NotificationSubsystem m_notifications;
		private int m_id;

		public NotificationObject( string templateUrl )
		{
			NotificationServices ns = ( NotificationServices ) NotificationServices.CreateInstance();
			m_notifications = ns.GetNotifications();
			m_id = m_notifications.CreateNotification( templateUrl );
		}

		public AttachmentObject AddAttachment( string contentType, string name )
		{
			return new AttachmentObject( m_notifications, m_id, contentType, name );
		}

		public void AddProperty( string name, string value )
		{
			m_notifications.AddProperty( m_id, name, value );
		}

		public void ResolveTemplates( string xml )
		{
			m_notifications.ResolveTemplates( m_id, xml );
		}

		public void Submit( MessageEnvelope envelope )
		{
			m_notifications.Submit( m_id, envelope );
		}

		/// <summary>
		/// Only drops the subsystem reference; attachments already made keep their own.
		/// </summary>
		public void Dispose()
		{
			m_notifications = null;
		}
	}

	/// <summary>
	/// An attachment of a notification: the bytes written are added to it on Flush.
	/// </summary>
	public class AttachmentObject : IDisposable
	{
		private NotificationSubsystem m_notifications;
		private int m_id;
		private string m_contentType;
		private string m_name;
		private MemoryStream m_data = new MemoryStream();

		/// <summary>
		/// Internal, so outside the assembly attachments come only from
		/// NotificationObject.AddAttachment, which supplies the subsystem and notification ID.
		/// </summary>
		internal AttachmentObject( NotificationSubsystem notifications, int id, string contentType, string name )
		{
			m_notifications = notifications;
			m_id = id;
			m_contentType = contentType;
			m_name = name;
		}

		public void Write( byte[] data )
		{
			m_data.Write( data, 0, data.Length );
		}

		/// <summary>
		/// Sends everything buffered, then empties the buffer, so each Flush adds a separate
		/// attachment with the same name and content type. A Flush with nothing written sends an
		/// empty array.
		/// </summary>
		public void Flush()
		{
			m_notifications.AddAttachment( m_id, m_contentType, m_name, m_data.ToArray() );
			m_data.SetLength( 0 );
		}

		/// <summary>
		/// Frees the buffer without flushing, so unflushed bytes are never sent.
		/// </summary>
		public void Dispose()
		{
			m_data.Dispose();
		}
	}
}
