using System;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Dati di un messaggio di chat: chi lo ha inviato e il testo.
	/// </summary>
	public class ChatMessageEventArgs : EventArgs
	{
		#region Private variables
		private Guid senderId;
		private string username;
		private string message;
		#endregion

		#region Public properties
		public Guid SenderId
		{
			get { return this.senderId; }
		}

		public string Username
		{
			get { return this.username; }
		}

		public string Message
		{
			get { return this.message; }
		}
		#endregion

		#region Constructors
		public ChatMessageEventArgs(Guid senderId, string username, string message)
		{
			this.senderId = senderId;
			this.username = username;
			this.message = message;
		}
		#endregion
	}
}
