/*
 * Holds one user's statistics for one game as plain mutable state: identity, match counts, a
 * score, abandon counts, two float indices, a last-update time and a position. The parameterless
 * constructor keeps the field defaults. The full constructor fills every field from its arguments
 * except position, which it resets to 0. No method checks or derives any value.
 */
using System;
using System.Data.Common;

namespace VelveMex.GameManagement.Gateways
{
	public class UserStats
	{
		private int gameID = 1;
		/// <summary>
		/// Starts at -1, not 0, when the object comes from the parameterless constructor.
		/// </summary>
		private int userId = -1;
		private string username = String.Empty;
		private int matchPlayedCount = 0;
		private int wonMatchCount = 0;
		private int lostMatchCount = 0;
		private float score = 0;
		private int abandonCount = 0;
		private int technicalAbandonCount = 0;
		/// <summary>
		/// Defaults to 5 rather than 0, unlike the other numeric fields.
		/// </summary>
		private float fidelityIndex = 5f;
		private float suspentionMatchIndex = 0;
		private DateTime lastUpdateDate = DateTime.MinValue;

		/// <summary>
		/// Not a constructor argument, so it is set only through the Position setter after
		/// construction.
		/// </summary>
		private int position = 0;

        public UserStats()
        {
        }

		/// <summary>
		/// The score argument is an int stored into a float field, so it widens without loss, e.g.
		/// 37 becomes 37f. Only the Score setter can give a fractional value.
		/// </summary>
		public UserStats(int gameID, int userId, string username, int matchPlayedCount, int wonMatchCount, int lostMatchCount, int score, int abandonCount, int technicalAbandonCount, float fidelityIndex, float suspentionMatchIndex, DateTime lastUpdateDate)
		{
			this.gameID = gameID;
			this.userId = userId;
			this.username = username;
			this.matchPlayedCount = matchPlayedCount;
			this.wonMatchCount = wonMatchCount;
			this.lostMatchCount = lostMatchCount;
			this.score = score;
			this.abandonCount = abandonCount;
			this.technicalAbandonCount = technicalAbandonCount;
			this.fidelityIndex = fidelityIndex;
			this.suspentionMatchIndex = suspentionMatchIndex;
			this.lastUpdateDate = lastUpdateDate;

			position = 0;
		}

		#region Properties
		/// <summary>
		/// None of these setters validates its value, so counts and indices may be negative or
		/// inconsistent with one another.
		/// </summary>
		public int GameID
		{
			get { return gameID; } 
			set { gameID = value; }
		}

		public int UserId
		{
			get { return userId; }
			set { userId = value; }
		}

		public string Username
		{
			get { return username; }
			set { username = value; }
		}

		public int MatchPlayedCount
		{
			get { return matchPlayedCount; }
			set { matchPlayedCount = value; }
		}

		public int WonMatchCount
		{
			get { return wonMatchCount; }
			set { wonMatchCount = value; }
		}

		public int LostMatchCount
		{
			get { return lostMatchCount; }
			set { lostMatchCount = value; }
		}

		public float Score
		{
			get { return score; }
			set { score = value; }
		}

		public int AbandonCount
		{
			get { return abandonCount; }
			set { abandonCount = value; }
		}

		public int TechnicalAbandonCount
		{
			get { return technicalAbandonCount; }
			set { technicalAbandonCount = value; }
		}

		public float FidelityIndex
		{
			get { return fidelityIndex; }
			set { fidelityIndex = value; }
		}

		public float SuspentionMatchIndex
		{
			get { return suspentionMatchIndex; }
			set { suspentionMatchIndex = value; }
		}

		public DateTime LastUpdateDate
		{
			get { return lastUpdateDate; }
			set { lastUpdateDate = value; }
		}

		public int Position
		{
			get { return position; }
			set { position = value; }
		}
		#endregion
	}
}
