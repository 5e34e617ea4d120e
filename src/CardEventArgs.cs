/*
 * Carries event data for card notifications: a player id, a username and a card, all fixed at
 * construction and read-only afterwards.
 */
using System;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Summary description for CardEventArgs.
	/// </summary>
	public class CardEventArgs : EventArgs
	{
		#region Private variables
		private Card card;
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

		public Card Card
		{
			get { return this.card; }
		}
		#endregion

		#region Constructor & destructors
		/// <summary>
		/// The parameterless form sets every field to a neutral value: Guid.Empty, an empty string
		/// and a null card.
		/// </summary>
		public CardEventArgs()
		{
			this.playerId = Guid.Empty;
			this.username = String.Empty;
			this.card = null;
		}

		public CardEventArgs(Guid playerId, string username)
		{
			this.playerId = playerId;
			this.username = username;
			this.card = null;
		}

		public CardEventArgs(Guid playerId, string username, Card card)
		{
			this.playerId = playerId;
			this.username = username;
			this.card = card;
		}

		/// <summary>
		/// The card-only form is for events with no acting player, so PlayerId is Guid.Empty and
		/// Username is empty.
		/// </summary>
		public CardEventArgs(Card card)
		{
			this.playerId = Guid.Empty;
			this.username = String.Empty;
			this.card = card;
		}
		#endregion
	}
}
