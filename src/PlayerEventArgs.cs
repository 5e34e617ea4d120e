/*
 * Carries a player's identity and a snapshot of their standing to event handlers: score, matches
 * played and abandoned, penalty, statuses, gender, province, avatar, admin and hidden-observer
 * flags, and role. Identity (UserId, Username) is fixed at construction. Every other field has a
 * setter, so a raiser can fill in what it knows after building the instance. All constructors set
 * userKey to -1, statuses and gender to NotSet, strings to empty and role to Player; they differ
 * only in which counters and flags they take.
 */
using System;
using VelveMex.CommunicationLayer;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	#region PlayerEventArgs class
	public class PlayerEventArgs : EventArgs
	{
		#region Private Members

		private Guid userId;
		private string username;
		/// <summary>
		/// Every constructor sets this to -1; it only gets a real value through the UserKey setter.
		/// </summary>
		private int userKey;
		private int score;
		private int playedMatches;
		private int abandonedMatches;
		private int penalty;
		private PlayerPersonalStatus personalStatus;
		private PlayerMatchStatus matchStatus;
		private Gender gender;
		private string province;
		private string avatarUrl;
		private bool isAdmin;
		private bool isHiddenObserver;
		/// <summary>
		/// Every constructor sets this to UserRole.Player whatever the admin flag; only the setter
		/// changes it.
		/// </summary>
		private UserRole role;

		#endregion

		#region Public Properties

		public Guid UserId
		{
			get
			{
				return this.userId;
			}
		}
		public string Username
		{
			get
			{
				return this.username;
			}
		}
		public int Score
		{
			get
			{
				return this.score;
			}
			set
			{
				this.score = value;
			}
		}
		public int Penalty
		{
			get
			{
				return this.penalty;
			}
			set
			{
				this.penalty = value;
			}
		}

		public int PlayedMatches
		{
			get
			{
				return this.playedMatches;
			}
			set
			{
				this.playedMatches = value;
			}
		}

		public int AbandonedMatches
		{
			get
			{
				return this.abandonedMatches;
			}
			set
			{
				this.abandonedMatches = value;
			}
		}

		public int UserKey
		{
			get
			{
				return this.userKey;
			}
			set
			{
				this.userKey = value;
			}
		}

		public PlayerPersonalStatus PersonalStatus
		{
			get
			{
				return this.personalStatus;
			}
			set
			{
				this.personalStatus = value;
			}
		}

		public PlayerMatchStatus MatchStatus
		{
			get
			{
				return this.matchStatus;
			}
			set
			{
				this.matchStatus = value;
			}
		}

		public Gender Gender
		{
			get
			{
				return this.gender;
			}
			set
			{
				this.gender = value;
			}
		}

		public string Province
		{
			get
			{
				return this.province;
			}
			set
			{
				this.province = value;
			}
		}

		public string AvatarUrl
		{
			get
			{
				return this.avatarUrl;
			}
			set
			{
				this.avatarUrl = value;
			}
		}

		public bool IsAdmin
		{
			get
			{
				return this.isAdmin;
			}
			set
			{
				this.isAdmin = value;
			}
		}
		public bool IsHiddenObserver
		{
			get
			{
				return this.isHiddenObserver;
			}
			set
			{
				this.isHiddenObserver = value;
			}
		}

		public UserRole Role
		{
			get
			{
				return this.role;
			}
			set
			{
				this.role = value;
			}
		}
		#endregion

		#region Constructors

		/// <summary>
		/// Chains to the two-argument constructor, giving an empty Guid and an empty username.
		/// </summary>
		public PlayerEventArgs() : this( System.Guid.Empty, string.Empty )
		{
		}
		/// <summary>
		/// Copies id, name and both flags from player, which must not be null; counters start at
		/// zero.
		/// </summary>
		public PlayerEventArgs( IPlayer player )
			: this( player.PlayerId, player.Username, player.IsAdmin, player.IsHiddenObserver )
		{
		}
		public PlayerEventArgs( Guid userId, string username, bool isAdmin, bool isHiddenObserver )
		{
			this.userId = userId;
			this.username = username;
			this.userKey = -1;
			this.score = 0;
			this.playedMatches = 0;
			this.abandonedMatches = 0;
			this.penalty = 0;
			this.matchStatus = PlayerMatchStatus.NotSet;
			this.personalStatus = PlayerPersonalStatus.NotSet;
			this.gender = Gender.NotSet;
			this.province = string.Empty;
			this.avatarUrl = string.Empty;
			this.isAdmin = isAdmin;
			this.isHiddenObserver = isHiddenObserver;
			this.role = UserRole.Player;
		}
		/// <summary>
		/// Leaves isAdmin and isHiddenObserver unassigned, so they keep the bool default false.
		/// </summary>
		public PlayerEventArgs( Guid userId, string username )
		{
			this.userId = userId;
			this.username = username;
			this.userKey = -1;
			this.score = 0;
			this.playedMatches = 0;
			this.abandonedMatches = 0;
			this.penalty = 0;
			this.matchStatus = PlayerMatchStatus.NotSet;
			this.personalStatus = PlayerPersonalStatus.NotSet;
			this.gender = Gender.NotSet;
			this.province = string.Empty;
			this.avatarUrl = string.Empty;
			this.role = UserRole.Player;
		}

		/// <summary>
		/// Only constructor that seeds the score and match counters; penalty still starts at 0.
		/// </summary>
		public PlayerEventArgs( Guid userId, string username, int score, int playedMatches, int abandonedMatches, bool isAdmin, bool isHiddenObserver )
		{
			this.userId = userId;
			this.username = username;
			this.userKey = -1;
			this.score = score;
			this.playedMatches = playedMatches;
			this.abandonedMatches = abandonedMatches;
			this.penalty = 0;
			this.matchStatus = PlayerMatchStatus.NotSet;
			this.personalStatus = PlayerPersonalStatus.NotSet;
			this.gender = Gender.NotSet;
			this.province = string.Empty;
			this.avatarUrl = string.Empty;
			this.isAdmin = isAdmin;
			this.isHiddenObserver = isHiddenObserver;
			this.role = UserRole.Player;
		}
		/// <summary>
		/// Identifies the player by name alone, so handlers must not rely on UserId here. UserId is
		/// the empty Guid and only penalty comes from the caller. Admin and hidden-observer flags
		/// stay false.
		/// </summary>
		public PlayerEventArgs( string username, int penalty )
		{
			this.userId = System.Guid.Empty;
			this.username = username;
			this.userKey = -1;
			this.score = 0;
			this.playedMatches = 0;
			this.abandonedMatches = 0;
			this.penalty = penalty;
			this.matchStatus = PlayerMatchStatus.NotSet;
			this.personalStatus = PlayerPersonalStatus.NotSet;
			this.gender = Gender.NotSet;
			this.province = string.Empty;
			this.avatarUrl = string.Empty;
			this.role = UserRole.Player;
		}

		#endregion
	}
	#endregion
}
