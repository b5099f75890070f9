/*
 * Carries a typed message to event handlers, where error messages hold an exception that is either
 * passed in or built from the message text.
 */
namespace InterthreadMessaging
{
	using System;

	public class MessageEventArgs : EventArgs
	{
		private string m_message;
		private MessageType m_type;
		private Exception m_exception;

		public Exception Exception
		{
			get
			{
				return this.m_exception;
			}
		}
        
		public MessageType Type
		{
			get
			{
				return m_type;
			}
		}
        
		public string Message
		{
			get
			{
				return m_message;
			}
		}

		public MessageEventArgs(MessageType type, string message)
		{
			this.m_message = message;
			this.m_type = type;
			// Only Error wraps the text in a new Exception, so Info and Warning leave Exception
			// null.
			if (this.m_type == MessageType.Error)
			{
				this.m_exception = new Exception(message);
			}
		}

		public MessageEventArgs(Exception ex)
		{
			// An exception-only message gets an empty string rather than null.
			this.m_message = string.Empty;
			this.m_type = MessageType.Error;
			this.m_exception = ex;
		}

		public MessageEventArgs(Exception ex, string message)
		{
			this.m_message = message;
			this.m_type = MessageType.Error;
			this.m_exception = ex;
		}
	}

	public delegate void MessageEventHandler(object sender, MessageEventArgs e);


	public enum MessageType
	{
		Info,
		Warning,
		Error
	}
	
}
