using System;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Dati di un evento su un gruppo di carte (pozzetto, scarto, combinazione calata); il gruppo
	/// e' null se non viene passato al costruttore.
	/// </summary>
	public class CardSetEventArgs : EventArgs
	{
		#region Private variables
		private CardSet cardSet;
		private Guid playerId;
		private string username;
		#endregion

		#region Public properties
		public Guid PlayerId
		{
			get { return this.playerId; }
		}

		public string Username
		{
			get { return this.username; }
		}

		public CardSet CardSet
		{
			get { return this.cardSet; }
		}
		#endregion

		#region Constructors
		public CardSetEventArgs()
		{
			this.playerId = Guid.Empty;
			this.username = String.Empty;
			this.cardSet = null;
		}

		public CardSetEventArgs(Guid playerId, string username)
		{
			this.playerId = playerId;
			this.username = username;
			this.cardSet = null;
		}

		public CardSetEventArgs(Guid playerId, string username, CardSet cardSet)
		{
			this.playerId = playerId;
			this.username = username;
			this.cardSet = cardSet;
		}
		#endregion
	}
}
