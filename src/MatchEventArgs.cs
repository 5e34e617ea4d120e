/*
 * Carries the details of a match event to its handlers: the match's Guid and name, its type and
 * set type, a table position with the player seated there, and flags for leaving, observers and
 * forced closure. Each constructor fills the fields it takes and resets all the rest to neutral
 * values, so a handler can read any property without null checks on the strings. The int match id
 * doubles as a restore marker. Three further integers stay writable after construction.
 */
using System;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	#region MatchEventArgs class
	public class MatchEventArgs : EventArgs
	{
		#region Private Members

		private Guid matchId;
		private string matchName;
		private MatchType matchType;
		private MatchSetType matchSetType;
		private OnTablePosition position;
		private Guid playerId;
		private string username;
		private bool isLeaving;
		private bool allowObservers;
		private bool forcedClosure;
		/// <summary>
		/// Separate from the Guid matchId. Every constructor sets it to -1 except the six-argument
		/// one, which takes it from the caller, and IsRestored reads only this field.
		/// </summary>
		private int matchID;
		/// <summary>
		/// These three settable fields are the only ones with initializers. Every constructor
		/// therefore leaves them at 0, 0 and 120 until a handler or raiser sets them through their
		/// properties.
		/// </summary>
		private int torneoID = 0;
		private int sfidaID = 0;
		private int durataTurno = 120;

		#endregion

		#region Public Properties

		public Guid MatchId
		{
			get
			{
				return this.matchId;
			}
		}
		public string MatchName
		{
			get
			{
				return this.matchName;
			}
		}
		public MatchType MatchType
		{
			get
			{
				return this.matchType;
			}
		}
		public MatchSetType MatchSetType
		{
			get
			{
				return this.matchSetType;
			}
		}

		public bool AllowObservers
		{
			get
			{
				return this.allowObservers;
			}
		}

		public OnTablePosition Position
		{
			get
			{
				return this.position;
			}
		}
		public Guid PlayerId
		{
			get
			{
				return this.playerId;
			}
		}
		public string Username
		{
			get
			{
				return this.username;
			}
		}
		public bool IsLeaving
		{
			get
			{
				return isLeaving;
			}
		}
		public bool ForcedClosure
		{
			get
			{
				return this.forcedClosure;
			}
		}
		/// <summary>
		/// True for any value other than -1. Only an instance built with the six-argument
		/// constructor and a real id, for example 37, reports true; 0 also counts as restored.
		/// </summary>
		public bool IsRestored
		{
			get
			{
				return this.matchID == -1 ? false : true;
			}
		}
		public int MatchID
		{
			get
			{
				return this.matchID;
			}
		}
		public int TorneoID
		{
			get
			{
				return this.torneoID;
			}
			set
			{
				this.torneoID = value;
			}
		}
		public int SfidaID
		{
			get
			{
				return this.sfidaID;
			}
			set
			{
				this.sfidaID = value;
			}
		}
		public int DurataTurno
		{
			get
			{
				return this.durataTurno;
			}
			set
			{
				this.durataTurno = value;
			}
		}

		#endregion

		#region Constructors
		/// <summary>
		/// Empty Guids and strings, NotSpecified types, no position, observers allowed and matchID
		/// -1 form the neutral state. The other constructors copy these values for the fields they
		/// don't take.
		/// </summary>
		public MatchEventArgs()
		{
			this.matchId = Guid.Empty;
			this.matchName = string.Empty;
			this.matchType = MatchType.NotSpecified;
			this.matchSetType = MatchSetType.NotSpecified;
			this.position = OnTablePosition.None;
			this.playerId = Guid.Empty;
			this.username = string.Empty;
			this.isLeaving = false;
			this.allowObservers = true;
			this.forcedClosure = false;
			this.matchID = -1;
		}
		/// <summary>
		/// Reads MatchId and MatchName straight from match, so match must not be null.
		/// </summary>
		public MatchEventArgs( IMatch match )
		{
			this.matchId = match.MatchId;
			this.matchName = match.MatchName;
			this.matchType = MatchType.NotSpecified;
			this.matchSetType = MatchSetType.NotSpecified;
			this.position = OnTablePosition.None;
			this.playerId = Guid.Empty;
			this.username = string.Empty;
			this.isLeaving = false;
			this.allowObservers = true;
			this.forcedClosure = false;
			this.matchID = -1;
		}
		public MatchEventArgs( Guid matchId, string matchName )
		{
			this.matchId = matchId;
			this.matchName = matchName;
			this.matchType = MatchType.NotSpecified;
			this.matchSetType = MatchSetType.NotSpecified;
			this.position = OnTablePosition.None;
			this.playerId = Guid.Empty;
			this.username = string.Empty;
			this.isLeaving = false;
			this.allowObservers = true;
			this.forcedClosure = false;
			this.matchID = -1;
		}
		/// <summary>
		/// Only constructor that can set ForcedClosure; all others leave it false.
		/// </summary>
		public MatchEventArgs( Guid matchId, string matchName, bool forcedClosure )
		{
			this.matchId = matchId;
			this.matchName = matchName;
			this.matchType = MatchType.NotSpecified;
			this.matchSetType = MatchSetType.NotSpecified;
			this.position = OnTablePosition.None;
			this.playerId = Guid.Empty;
			this.username = string.Empty;
			this.isLeaving = false;
			this.allowObservers = true;
			this.forcedClosure = forcedClosure;
			this.matchID = -1;
		}
		public MatchEventArgs( Guid matchId, string matchName, MatchType matchType )
		{
			this.matchId = matchId;
			this.matchName = matchName;
			this.matchType = matchType;
			this.matchSetType = MatchSetType.NotSpecified;
			this.position = OnTablePosition.None;
			this.playerId = Guid.Empty;
			this.username = string.Empty;
			this.isLeaving = false;
			this.allowObservers = true;
			this.forcedClosure = false;
			this.matchID = -1;
		}
		public MatchEventArgs( Guid matchId, string matchName, MatchSetType matchSetType )
		{
			this.matchId = matchId;
			this.matchName = matchName;
			this.matchType = MatchType.NotSpecified;
			this.matchSetType = matchSetType;
			this.position = OnTablePosition.None;
			this.playerId = Guid.Empty;
			this.username = string.Empty;
			this.isLeaving = false;
			this.allowObservers = true;
			this.forcedClosure = false;
			this.matchID = -1;
		}
		public MatchEventArgs( Guid matchId, string matchName, MatchType matchType, MatchSetType matchSetType )
		{
			this.matchId = matchId;
			this.matchName = matchName;
			this.matchType = matchType;
			this.matchSetType = matchSetType;
			this.position = OnTablePosition.None;
			this.playerId = Guid.Empty;
			this.username = string.Empty;
			this.isLeaving = false;
			this.allowObservers = true;
			this.forcedClosure = false;
			this.matchID = -1;
		}
		/// <summary>
		/// Only constructor that sets AllowObservers and matchID from arguments; passing -1 keeps
		/// IsRestored false.
		/// </summary>
		public MatchEventArgs( Guid matchId, string matchName, MatchType matchType, MatchSetType matchSetType, bool allowObservers, int matchID )
		{
			this.matchId = matchId;
			this.matchName = matchName;
			this.matchType = matchType;
			this.matchSetType = matchSetType;
			this.position = OnTablePosition.None;
			this.playerId = Guid.Empty;
			this.username = string.Empty;
			this.isLeaving = false;
			this.allowObservers = allowObservers;
			this.forcedClosure = false;
			this.matchID = matchID;
		}
		/// <summary>
		/// Describes a player at a seat rather than the match itself. MatchName stays empty and
		/// both types stay NotSpecified, while position, player and the leaving flag come from the
		/// caller.
		/// </summary>
		public MatchEventArgs( Guid matchId, OnTablePosition position, Guid playerId, string username, bool isLeaving )
		{
			this.matchId = matchId;
			this.matchName = string.Empty;
			this.matchType = MatchType.NotSpecified;
			this.matchSetType = MatchSetType.NotSpecified;
			this.position = position;
			this.playerId = playerId;
			this.username = username;
			this.isLeaving = isLeaving;
			this.allowObservers = true;
			this.forcedClosure = false;
			this.matchID = -1;
		}

		#endregion
	}
	#endregion
}
