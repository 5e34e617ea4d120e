/*
 * Carries a match's id, name, set type and set number to the handlers of set events. The
 * constructor fills the four private fields once, and the properties have no setters, so every
 * handler reads the same values.
 */
using System;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Dati dell'inizio o della fine di una smazzata (set) di un match.
	/// </summary>
	public class SetEventArgs : EventArgs
	{
		#region Private variables
		private Guid matchId;
		private string matchName;
		private MatchSetType matchSetType;
		private int currentSet;
		#endregion

		#region Public properties
		public Guid MatchId
		{
			get { return this.matchId; }
		}

		public string MatchName
		{
			get { return this.matchName; }
		}

		public MatchSetType MatchSetType
		{
			get { return this.matchSetType; }
		}

		public int CurrentSet
		{
			get { return this.currentSet; }
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Stores each argument as given, with no check, so matchName may be null and currentSet
		/// any int.
		/// </summary>
		public SetEventArgs(Guid matchId, string matchName, MatchSetType matchSetType, int currentSet)
		{
			this.matchId = matchId;
			this.matchName = matchName;
			this.matchSetType = matchSetType;
			this.currentSet = currentSet;
		}
		#endregion
	}
}
