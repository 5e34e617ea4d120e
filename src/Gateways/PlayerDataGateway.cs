/*
 * Reads and writes per-game player data in MySQL: who sits in which match, per-user statistics and
 * leaderboards (current, secondary and monthly archive tables), friend and black lists, admin and
 * hidden-observer flags, and trial accounts keyed by a hardware serial. Instance methods share the
 * connection string and gameID that Initialize takes from the default provider in
 * GameConfiguration, and map user names to numeric ids through Membership's ProviderUserKey.
 * Static methods read the "mySqlConnectionString" connection string themselves and, where a game
 * id is needed, use 1. Each method creates and closes its own connection, and the add/remove
 * methods that take user names run their statements inside a transaction. Trial access flows
 * ValidateTrial → GetTrialerBySerial → ManageTrial, which weighs elapsed days, ban state and an
 * abandon counter against thresholds from Version.config before updating the serial row and
 * sending template emails.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Configuration;
using System.Configuration.Provider;
using System.Collections;
using System.Collections.Specialized;
using System.Web.Security;

using MySql.Data.MySqlClient;

using VelveMex.GameManagement.Server;
using System.Web.Profile;
using NetDevelop;


namespace VelveMex.GameManagement.Gateways
{
	/// <summary>
	/// Derives from ProviderBase but is created directly with new; the parameterless constructor
	/// runs Initialize at once, so every instance member depends on the connectionString and gameID
	/// that Initialize leaves behind.
	/// </summary>
	public class PlayerDataGateway : ProviderBase
	{
		#region constants

		/// <summary>
		/// Match membership rows with the columns UserId, MatchID and TablePosition; the add,
		/// remove and lookup methods for matches all use this table.
		/// </summary>
		static readonly string Players_TableName = "playersinmatch";
		/// <summary>
		/// Current statistics, one row per GameID and UserId; the per-stat getters, the ranking,
		/// the leaderboard and both InsertUserScore overloads use it.
		/// </summary>
		static readonly string UserStats_TableName = "userstats";
        /// <summary>
        /// Same column layout as userstats; only InsertUserSecondaryScore, GetSecondaryUserScore
        /// and GetBestUsersSecondaryScore use it.
        /// </summary>
        static readonly string UserStatsSecondary_TableName = "userstats_secondary";

        /// <summary>
        /// Archive copies of the statistics rows, filtered by an ArchiveDate column that
        /// GetHallOfFame matches against the first day of a month.
        /// </summary>
        static readonly string UserStatsHallOfFame_TableName = "userstats_archive";
        static readonly string UserStatsSecondaryHallOfFame_TableName = "userstats_secondary_archive";

		static readonly string Match_TableName = "match";
		static readonly string UserFriendsList_TableName = "community_user_friends";
		static readonly string UserBlackList_TableName = "community_user_blacklist";
		/// <summary>
		/// Membership users table; the friend and black lists read UserName from it, and
		/// GetUserIsAdmin and GetUserIsHiddenObserver read flag columns matched through
		/// loweredusername.
		/// </summary>
		static readonly string AspNetUsers_TableName = "aspnet_users";

        /// <summary>
        /// Joined on UserID by every leaderboard and hall-of-fame query so that only rows whose
        /// UserAccountStatus is 1 are listed.
        /// </summary>
        static readonly string AspNetProfilesSearchable_TableName = "aspnet_profile_searchable";
		
		#endregion

		#region private fields

		/// <summary>
		/// Game key put into every per-game query. It stays 0 when no default provider is
		/// configured, becomes the id from CreateGame when GameName is set, and is forced to 1 if
		/// Initialize throws.
		/// </summary>
		int gameID;

		string pGameName;

		/// <summary>
		/// Connection string of the default provider. Instance queries build a new MySqlConnection
		/// from it each time; static methods ignore it and read the configuration directly.
		/// </summary>
		string connectionString;

		/// <summary>
		/// Created in Initialize from the same connection string; used only by the GameName setter
		/// to resolve a game name to its id.
		/// </summary>
		GameDataGateway gameDataGateway;

		#endregion

		#region properties

		public string GameName
		{
			get { return pGameName; }
			// Setting the name also refreshes gameID, so every later query works on the new game.
			// gameDataGateway must exist first; if Initialize has not created it, the setter
			// throws NullReferenceException.
			set { 
				pGameName = value;
			    // The second argument is passed as string.Empty; the id returned by CreateGame
			    // becomes the GameID used in every per-game WHERE clause.
			    gameID = gameDataGateway.CreateGame(pGameName, string.Empty);
			}
		}

		#endregion

        #region ctor

        /// <summary>
        /// Calls Initialize at once, so a new instance already has its connection string and game
        /// id, or the fallbacks Initialize applies when configuration reading fails.
        /// </summary>
        public PlayerDataGateway()
        {
            Initialize();
        }

        #endregion


        #region operations

        /// <summary>
        /// Fills connectionString, gameDataGateway and gameID from the configured default provider.
        /// Order matters: gameDataGateway must be built before GameName is assigned, because the
        /// setter calls it. Any exception is swallowed and only sets gameID to 1, so
        /// connectionString may still be null afterwards.
        /// </summary>
        public void Initialize()
        {
            try
            {
                GameConfiguration gameConfig = GameConfiguration.GetConfig();

                // Looks up the provider named by DefaultProvider; when it is null the block is
                // skipped, connectionString stays null and gameID keeps its default of 0.
                Provider playerProvider = gameConfig.Providers[gameConfig.DefaultProvider];

                if (playerProvider != null)
                {
                    // Both the instance connection string and the game name come from attributes
                    // on the same provider entry.
                    connectionString = playerProvider.Attributes["connectionString"];
                    gameDataGateway = new GameDataGateway(connectionString);

                    // Goes through the property rather than the field so that the setter also
                    // resolves and stores the matching gameID.
                    GameName = playerProvider.Attributes["gameName"];
                }

            }
            catch
            {
                // Fallback for any failure while reading configuration or creating the game,
                // including a failure inside CreateGame itself.
                gameID = 1;
            }
        }

        /// <summary>
        /// Return match played count.
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public int GetMatchPlayedCount(string userName)
        {
            // Membership.GetUser returns null for an unknown name; the ProviderUserKey read below
            // would then throw NullReferenceException before any database work starts.
            MembershipUser user = Membership.GetUser(userName);

            // -1 is what the caller gets when the user has no statistics row for the current game,
            // so it can be told apart from a real count of 0.
            int matchPlayedCount = -1;

            MySqlConnection conn = new MySqlConnection(connectionString);

            // Filters on both GameID and UserId, so at most one row is expected; the table name is
            // joined in from a constant while the values are bound as parameters.
            MySqlCommand cmd = new MySqlCommand("SELECT MatchPlayedCount FROM " + UserStats_TableName + " WHERE GameID = ?GameID AND UserId = ?UserId ", conn);
			cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
			cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

            MySqlDataReader reader = null;

            try
            {
                conn.Open();
                // SingleRow asks the provider for one row only, which matches the
                // one-row-per-user-and-game layout of the table.
                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    matchPlayedCount = reader.GetInt32(0);
                }
            }
            catch (MySqlException e)
            {
                // MySqlException is rethrown to the caller; the finally block still closes the
                // reader and then the connection, in that order.
                throw e;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close(); 
            }

            return matchPlayedCount;
        }

        /// <summary>
        /// Return Won Match count.
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public int GetWonMatchCount(string userName)
        {
            // Same pattern as GetMatchPlayedCount but reads WonMatchCount; an unknown user name
            // throws NullReferenceException at the ProviderUserKey read.
            MembershipUser user = Membership.GetUser(userName);

            // -1 marks a user with no statistics row for this game.
            int wonMatchCount = -1;

            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand("SELECT WonMatchCount FROM " + UserStats_TableName + " WHERE GameID = ?GameID AND UserId = ?UserId ", conn);
			cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
			cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

            MySqlDataReader reader = null;

            try
            {
                conn.Open();

                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    wonMatchCount = reader.GetInt32(0);
                }
            }
            catch (MySqlException e)
            {
                throw e;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close(); 
            }

            return wonMatchCount;
        }

        /// <summary>
        /// Return Lost  Match count.
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public int GetLostMatchCount(string userName)
        {
            // Same pattern reading LostMatchCount; -1 again means there is no row for this user
            // and game.
            MembershipUser user = Membership.GetUser(userName);

            int lostMatchCount = -1;

            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand("SELECT LostMatchCount FROM " + UserStats_TableName + " WHERE GameID = ?GameID AND UserId = ?UserId ", conn);
			cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
			cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

            MySqlDataReader reader = null;

            try
            {
                conn.Open();

                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    lostMatchCount = reader.GetInt32(0);
                }
            }
            catch (MySqlException e)
            {
                throw e;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close(); 
            }

            return lostMatchCount;
        }

        /// <summary>
        /// Return the user score.
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public double GetScore(string userName)
        {
            // Reads the stored Score for the current game and returns it as a double.
            MembershipUser user = Membership.GetUser(userName);

            // Unlike the count getters, a missing row gives 0.0 rather than -1, so GetRanking
            // ranks a user without statistics as if they had a score of zero.
            double score = 0.0;

            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand("SELECT Score FROM " + UserStats_TableName + " WHERE GameID = ?GameID AND UserId = ?UserId ", conn);
			cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
			cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

            MySqlDataReader reader = null;

            try
            {
                conn.Open();

                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    // GetDouble reads the column as a double, while the leaderboard methods
                    // convert the same column to int.
                    score = reader.GetDouble(0);
                }
            }
            catch (MySqlException e)
            {
                throw e;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close(); 
            }

            return score;
        }

        /// <summary>
        /// Return the user ranking.
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public int GetRanking(string userName)
        {
            // Computes a 1-based position: the number of users in this game with a strictly higher
            // score, plus one. Example: scores 50, 40, 40 and 30 give the user at 40 a count of 1
            // and so rank 2, and both players at 40 share rank 2.
            MembershipUser user = Membership.GetUser(userName);

            // Runs a separate query on its own connection first; the score it returns (0.0 when
            // the user has no row) becomes the threshold of the COUNT below.
            double score = this.GetScore(userName);

            int ranking = 0;

            MySqlConnection conn = new MySqlConnection(connectionString);

            // COUNT returns a single aggregate row, so the result does not depend on the ORDER BY
            // clause; only GameID and the strict Score comparison decide the count.
            MySqlCommand cmd = new MySqlCommand("SELECT COUNT(UserId) FROM " + UserStats_TableName + " WHERE GameID = ?GameID AND Score > ?Score ORDER BY Score,MatchPlayedCount,WonMatchCount  DESC ", conn);
			cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
			cmd.Parameters.Add("?Score", MySqlDbType.Double).Value = score;

            MySqlDataReader reader = null;

            try
            {
                conn.Open();

                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    // Adding one turns the count of higher-scoring users into a 1-based position;
                    // nobody above gives rank 1.
                    ranking = reader.GetInt32(0) + 1;
                  
                }
                else
                {
                  ranking = 1;
                }
            }
            catch (MySqlException e)
            {
                throw e;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close(); 
            }

            return ranking;
        }

        /// <summary>
        /// Return Abandon Match count.
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public int GetAbandonCount(string userName)
        {
            // Same single-row pattern reading AbandonCount for the user in the current game; -1
            // means there is no row.
            MembershipUser user = Membership.GetUser(userName);

            int abandonCount = -1;

            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand("SELECT AbandonCount FROM " + UserStats_TableName + " WHERE GameID = ?GameID AND UserId = ?UserId ", conn);
			cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
			cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

            MySqlDataReader reader = null;

            try
            {
                conn.Open();

                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    abandonCount = reader.GetInt32(0);
                }
            }
            catch (MySqlException e)
            {
                throw e;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close(); 
            }

            return abandonCount;
        }

        /// <summary>
        /// Return Technical Abandon Match count.
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public int GetTecnichalAbandonCount(string userName)
        {
            // Reads TechnicalAbandonCount; the local keeps the name abandonCount, and -1 still
            // means there is no row.
            MembershipUser user = Membership.GetUser(userName);

            int abandonCount = -1;

            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand("SELECT TechnicalAbandonCount FROM " + UserStats_TableName + " WHERE GameID = ?GameID AND UserId = ?UserId ", conn);
			cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
			cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

            MySqlDataReader reader = null;

            try
            {
                conn.Open();

                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    abandonCount = reader.GetInt32(0);
                }
            }
            catch (MySqlException e)
            {
                throw e;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close();
            }

            return abandonCount;
        }

        /// <summary>
        /// Return the user fidelity index.
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public float GetFidelityIndex(string userName)
        {
            // Reads FidelityIndex with GetFloat; a missing row returns 0.0.
            MembershipUser user = Membership.GetUser(userName);

            float fidelityIndex = (float) 0.0;

            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand("SELECT FidelityIndex FROM " + UserStats_TableName + " WHERE GameID = ?GameID AND UserId = ?UserId ", conn);
			cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
			cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

            MySqlDataReader reader = null;

            try
            {
                conn.Open();

                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    // GetFloat reads the column as a float; the same column is unboxed with a
                    // (float) cast in the UserStats loaders.
                    fidelityIndex = reader.GetFloat(0);
                }
            }
            catch (MySqlException e)
            {
                throw e;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close(); 
            }

            return fidelityIndex;
        }

        /// <summary>
        /// Returns the stored SuspentionMatchIndex for the user in the current game, or 0.0 when
        /// there is no row; an unknown user name throws NullReferenceException at ProviderUserKey.
        /// </summary>
        public float GetSuspensionMatchIndex(string userName)
        {
            MembershipUser user = Membership.GetUser(userName);

            float suspensionMatchIndex = (float)0.0;

            MySqlConnection conn = new MySqlConnection(connectionString);

            // The column is spelled SuspentionMatchIndex in every query and insert, and the
            // parameter names follow that spelling.
            MySqlCommand cmd = new MySqlCommand("SELECT SuspentionMatchIndex FROM " + UserStats_TableName + " WHERE GameID = ?GameID AND UserId = ?UserId ", conn);
            cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
            cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

            MySqlDataReader reader = null;

            try
            {
                conn.Open();

                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    suspensionMatchIndex = reader.GetFloat(0);
                }
            }
            catch (MySqlException e)
            {
                throw e;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close();
            }

            return suspensionMatchIndex;
        }

        /// <summary>
        /// Return true if the user is in the match
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="matchID"></param>
        /// <returns></returns>
        public bool IsPlayerInMatch(string userName, int matchID)
		{
			// True when at least one membership row links this user to the match. The lookup is
			// not filtered by GameID, and it runs on its own connection, outside any transaction
			// the caller holds.
			MembershipUser user = Membership.GetUser(userName);

			bool ret = false;
			
			MySqlConnection conn = new MySqlConnection(connectionString);
			try
			{
				// Count(*) always returns one row, so ExecuteScalar yields a number even when the
				// user is not in the match.
				MySqlCommand cmd = new MySqlCommand("SELECT Count(*) FROM " + Players_TableName + " WHERE UserId = ?UserId AND MatchID = ?MatchID", conn);
				cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;
				cmd.Parameters.Add("?MatchID", MySqlDbType.Int32).Value = matchID;

				conn.Open();

				// Convert.ToInt32 turns the boxed aggregate value into an int; any count above
				// zero means the user is in the match.
				int count = Convert.ToInt32(cmd.ExecuteScalar());

				if (count > 0)
				    ret = true;

			}
			catch (Exception e)
			{
                // Every exception, including the NullReferenceException raised inside the try for
                // an unknown user, goes back to the caller, and the connection is closed in
                // finally.
                throw e;
			}
			finally
			{
				conn.Close();
			}

			return ret;

		}

		/// <summary>
		/// Add players to match
		/// </summary>
		public void AddPlayersToMatch( string[] usernames, int matchID )
		{
			// Inserts one row per user name with TablePosition counting 1, 2, 3… in array order,
			// all in one transaction. Example: ["a","b","c"] gives positions 1, 2 and 3, which
			// GetPlayersInMatch later reads back in that order.
			MySqlConnection conn = new MySqlConnection(connectionString);

			MySqlCommand cmd = new MySqlCommand("INSERT INTO " + Players_TableName + 
                                                " (UserId, MatchID, TablePosition) " + 
				                                "VALUES (?UserId, ?MatchID, ?TablePosition)", conn);

			// One command is reused for every user; only the three parameter values change on each
			// pass through the loop.
			MySqlParameter UserIDParm = cmd.Parameters.Add("?UserId", MySqlDbType.Int32);
			MySqlParameter MatchIDParm = cmd.Parameters.Add("?MatchID", MySqlDbType.Int32);
            MySqlParameter TablePositionParm = cmd.Parameters.Add("?TablePosition", MySqlDbType.Int32);

			MySqlTransaction ms = null;

			try
			{
				conn.Open();
				// The transaction has to be attached to the command before the first
				// ExecuteNonQuery, so that a failure part-way through can undo the rows already
				// inserted.
				ms = conn.BeginTransaction();
				cmd.Transaction = ms;

				// Starts at 1, not 0, and goes up once per inserted user, so it equals the seat
				// number written to TablePosition.
				int count = 1;

				foreach( string username in usernames )
				{
					// Throws for the first user already seated; the catch block then rolls back
					// every insert done earlier in this call. The check opens a second connection,
					// separate from the transaction.
					if( IsPlayerInMatch(username, matchID)  )
						throw new Exception("Il giocatore è già nella partita.");

					MembershipUser user = Membership.GetUser(username);
					// Convert.ToInt32 accepts any convertible ProviderUserKey; a name that
					// Membership does not know gives a null user and a NullReferenceException,
					// which also leads to rollback.
					int id = Convert.ToInt32( user.ProviderUserKey ); 

					UserIDParm.Value = id;
					MatchIDParm.Value = matchID;
					// TablePosition is what orders the user names returned by GetPlayersInMatch.
					TablePositionParm.Value = count;

					cmd.ExecuteNonQuery();

					count++;
				}

				// Commits only after every user is inserted, so the match gets all seats or none.
				ms.Commit();
			}
			catch (Exception e)
			{
				// If Open or BeginTransaction failed, ms is still null and Rollback throws; the
				// empty catch swallows that so the original error is the one rethrown.
				try
				{
					ms.Rollback();
				}
				catch {}

				// Wraps the failure in a new Exception with the same message, keeping the original
				// as InnerException.
				throw new Exception( e.Message, e);
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Add player to match
		/// </summary>
		public void AddPlayerToMatch( string username, int matchID )
		{
			// The duplicate check runs before the connection and transaction are created, so a
			// user already in the match causes an exception without any write.
			if( IsPlayerInMatch(username, matchID)  )
				throw new Exception("Il giocatore è già nella partita.");

			MySqlConnection conn = new MySqlConnection(connectionString);

			// Only UserId and MatchID are inserted; TablePosition gets whatever default the table
			// defines, unlike the numbered seats written by AddPlayersToMatch.
			MySqlCommand cmd = new MySqlCommand("INSERT INTO " + Players_TableName + 
                " (UserId, MatchID) " + 
				"VALUES (?UserId, ?MatchID)", conn);

			MySqlParameter UserIDParm = cmd.Parameters.Add("?UserId", MySqlDbType.Int32);
            MySqlParameter MatchIDParm = cmd.Parameters.Add("?MatchID", MySqlDbType.Int32);

			MySqlTransaction ms = null;

			try
			{
				conn.Open();
				ms = conn.BeginTransaction();
				cmd.Transaction = ms;

				MembershipUser user = Membership.GetUser(username);
				// The direct (int) cast needs ProviderUserKey to hold a boxed int;
				// AddPlayersToMatch uses Convert.ToInt32 for the same value.
				int userID = (int) user.ProviderUserKey; 

				UserIDParm.Value = userID;
                MatchIDParm.Value = matchID;

				cmd.ExecuteNonQuery();

				ms.Commit();
			}
			catch (Exception e)
			{
				try
				{
					// Same guard as in AddPlayersToMatch: a null transaction makes Rollback throw,
					// and the empty catch hides it so the first error is rethrown wrapped.
					ms.Rollback();
				}
				catch {}

				throw new Exception( e.Message, e);
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Return true if the user score is in the table.
		/// </summary>
		/// <param name="userName"></param>
		/// <returns></returns>
		public bool ExistsUserScore(string userName)
		{
			// True only when a statistics row exists for this user in the current game. A
			// MySqlException is logged and turns into false, so a database error cannot be told
			// apart from a missing row.
			MembershipUser user = Membership.GetUser(userName);			
			
			bool ret = false;

			MySqlConnection conn = new MySqlConnection(connectionString);

			// Selecting UserId is enough, because only HasRows is checked and no column value is
			// read.
			MySqlCommand cmd = new MySqlCommand("SELECT UserId FROM " + UserStats_TableName + " WHERE GameID = ?GameID AND UserId = ?UserId ", conn);
			cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
			cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

			MySqlDataReader reader = null;

			try
			{
				conn.Open();

				reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

				if (reader.HasRows)
				{
					ret = true;
				}
			}
			catch (MySqlException e)
			{
				// Logged rather than rethrown; callers such as the obsolete InsertUserScore then
				// take the insert branch, as if no row existed.
				Debug.ExceptionLogger.Instance.Log(e, " ExistsUserScore ");
			}
			finally
			{
				if (reader != null)
					reader.Close();

				conn.Close();
			}

			return ret;
		}
 
        /// <summary>
        /// Insert a new User Score.
        /// </summary>
        /// <param name="username"></param>
        [Obsolete("use InsertUserScore(string username, bool isNew, int matchPlayedCount, int wonMatchCount, int lostMatchCount, float score, int abandonCount, float fidelityIndex) instead")]
        public void InsertUserScore(string username)
        {
            // Does nothing when Membership does not know the user name; otherwise copies every
            // statistic from the user's profile into userstats, inserting or updating depending on
            // ExistsUserScore.
            MembershipUser user = Membership.GetUser(username);

            if (user != null)
            {
                // The cast throws InvalidCastException if ProfileBase.Create returns a profile of
                // another type; the values copied below all come from this profile object.
                ServerPlayerProfile profile = (ServerPlayerProfile)ProfileBase.Create(username);

                // The existence check and the write that follows use separate connections and no
                // transaction between them.
                if (!ExistsUserScore(username))
                {

                    MySqlConnection conn = new MySqlConnection(connectionString);

                    // Writes all twelve columns, including the current UTC time as LastUpdateDate
                    // and the user name, which the username-based GetUserScore later matches on.
                    MySqlCommand cmd = new MySqlCommand("INSERT INTO " + UserStats_TableName +
                        " (GameID, UserId, MatchPlayedCount, WonMatchCount, LostMatchCount, Score, AbandonCount, TechnicalAbandonCount, FidelityIndex, SuspentionMatchIndex, LastUpdateDate, Username) " +
                        "VALUES (?GameID, ?UserId, ?MatchPlayedCount, ?WonMatchCount, ?LostMatchCount, ?Score, ?AbandonCount, ?TechnicalAbandonCount, ?FidelityIndex, ?SuspentionMatchIndex, ?LastUpdateDate, ?Username)", conn);

                    cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
                    cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

                    cmd.Parameters.Add("?MatchPlayedCount", MySqlDbType.Int32).Value = profile.MatchPlayedCount;
                    cmd.Parameters.Add("?WonMatchCount", MySqlDbType.Int32).Value = profile.WonMatchCount;
                    cmd.Parameters.Add("?LostMatchCount", MySqlDbType.Int32).Value = profile.LostMatchCount;

                    cmd.Parameters.Add("?Score", MySqlDbType.Float).Value = profile.Score;
                    cmd.Parameters.Add("?AbandonCount", MySqlDbType.Int32).Value = profile.AbandonCount;
                    cmd.Parameters.Add("?TechnicalAbandonCount", MySqlDbType.Int32).Value = profile.TecnichalAbandonCount;
                    cmd.Parameters.Add("?FidelityIndex", MySqlDbType.Float).Value = profile.FidelityIndex;
                    cmd.Parameters.Add("?SuspentionMatchIndex", MySqlDbType.Float).Value = profile.SuspensionMatchIndex;
                    cmd.Parameters.Add("?LastUpdateDate", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                    cmd.Parameters.Add("?Username", MySqlDbType.VarChar, 255).Value = username;

                    try
                    {
                        conn.Open();
                        int ret = cmd.ExecuteNonQuery();
                        // ExecuteNonQuery returns the number of affected rows; only a negative
                        // value leads to the ProviderException.
                        if (ret < 0)
                            throw new ProviderException("Impossibile creare il punteggio per l'utente");

                    }
                    catch (MySqlException e)
                    {
                        Debug.ExceptionLogger.Instance.Log(e, "InsertUserScore ");
                        throw;
                    }
                    finally
                    {

                        conn.Close();
                    }
                }
                else
                {
                    // Update branch for a row that ExistsUserScore reported; it rewrites every
                    // statistic from the profile and refreshes LastUpdateDate.
                    MySqlConnection conn = new MySqlConnection(connectionString);

                    // The WHERE clause uses both GameID and UserId, so only this user's row for
                    // the current game changes; Username is rewritten as well.
                    MySqlCommand cmd = new MySqlCommand("UPDATE " + UserStats_TableName + " SET MatchPlayedCount = ?MatchPlayedCount, " +
                                                        " WonMatchCount = ?WonMatchCount, " +
                                                        " LostMatchCount = ?LostMatchCount, " +
                                                        " Score = ?Score, " +
                                                        " AbandonCount = ?AbandonCount, " +
                                                        " TechnicalAbandonCount = ?TechnicalAbandonCount , " +
                                                        " FidelityIndex = ?FidelityIndex, " +
                                                        " SuspentionMatchIndex = ?SuspentionMatchIndex, " +
                                                        " LastUpdateDate = ?LastUpdateDate, " +
                                                        " Username = ?Username " +
                                                        " WHERE GameID = ?GameID AND UserId = ?UserId", conn);

                    cmd.Parameters.Add("?MatchPlayedCount", MySqlDbType.Int32).Value = profile.MatchPlayedCount;
                    cmd.Parameters.Add("?WonMatchCount", MySqlDbType.Int32).Value = profile.WonMatchCount;
                    cmd.Parameters.Add("?LostMatchCount", MySqlDbType.Int32).Value = profile.LostMatchCount;
                    cmd.Parameters.Add("?Score", MySqlDbType.Float).Value = profile.Score;
                    cmd.Parameters.Add("?AbandonCount", MySqlDbType.Int32).Value = profile.AbandonCount;
                    cmd.Parameters.Add("?TechnicalAbandonCount", MySqlDbType.Int32).Value = profile.TecnichalAbandonCount;
                    cmd.Parameters.Add("?FidelityIndex", MySqlDbType.Float).Value = profile.FidelityIndex;
                    cmd.Parameters.Add("?SuspentionMatchIndex", MySqlDbType.Float).Value = profile.SuspensionMatchIndex;
                    cmd.Parameters.Add("?LastUpdateDate", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                    cmd.Parameters.Add("?Username", MySqlDbType.VarChar, 255).Value = username;
                    cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
                    cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

                    try
                    {
                        conn.Open();

                        int ret = cmd.ExecuteNonQuery();

                        if (ret < 0)
                            throw new ProviderException("Non è possibile aggiornare il punteggio per l'utente");

                    }
                    catch (MySqlException e)
                    {
                        Debug.ExceptionLogger.Instance.Log(e, "InsertUserScore ");
                        throw;
                    }
                    finally
                    {
                        conn.Close();
                    }

                }
            }
        }

        /// <summary>
        /// Return the information of chosen users.
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public ArrayList GetBestUsersScore(int pageIndex, int pageSize, SortUserStatsBy sortBy, out int totalRecords)
        {
            // Returns one page of the current-game leaderboard as UserStats items, each holding
            // its absolute Position, plus the total number of ranked users through totalRecords.
            // Only rows whose searchable profile has UserAccountStatus 1 are included.
            ArrayList records = new ArrayList();
            totalRecords = 0;

            int startRowIndex = 0;

            if (pageIndex > 0)
            {
                // Pages are 1-based. Example: pageIndex 3 with pageSize 20 gives startRowIndex 40,
                // so the query reads rows 41 to 60. A pageIndex of 0 or below starts at the first
                // row.
                startRowIndex = (pageIndex - 1) * pageSize;
            }

            string sql = String.Empty;
            string sqlCount = string.Empty;

            // Every case shares the same join and filter and differs only in which column leads
            // the ORDER BY; the remaining columns break ties. An unlisted sort value falls back to
            // the Score ordering.
            switch (sortBy)
            {
                case SortUserStatsBy.Score:
                    // startRowIndex and pageSize are ints placed straight into LIMIT offset,count
                    // through string.Format; only GameID is a bound parameter.
                    sql = string.Format(@"SELECT * " +
                                          " FROM {0} U INNER JOIN {3} P ON U.UserId = P.UserID " + 
                                          " WHERE U.GameID = ?GameID AND P.UserAccountStatus = 1 " +
                                          " ORDER BY U.Score DESC, MatchPlayedCount DESC, WonMatchCount DESC, FidelityIndex DESC LIMIT {1},{2}", UserStats_TableName, startRowIndex, pageSize, AspNetProfilesSearchable_TableName);
                    break;
                case SortUserStatsBy.MatchPlayedCount:
                    sql = string.Format(@"SELECT * " +
                                          " FROM {0} U INNER JOIN {3} P ON U.UserId = P.UserID " +
                                          " WHERE U.GameID = ?GameID AND P.UserAccountStatus = 1 " +
                                          " ORDER BY MatchPlayedCount DESC, U.Score DESC, WonMatchCount DESC, FidelityIndex DESC LIMIT {1},{2}", UserStats_TableName, startRowIndex, pageSize, AspNetProfilesSearchable_TableName);
                    break;
                case SortUserStatsBy.FidelityIndex:
                    sql = string.Format(@"SELECT * " +
                                          " FROM {0} U INNER JOIN {3} P ON U.UserId = P.UserID " +
                                          " WHERE U.GameID = ?GameID AND P.UserAccountStatus = 1 " +
                                          " ORDER BY FidelityIndex DESC, MatchPlayedCount DESC, U.Score DESC, WonMatchCount DESC LIMIT {1},{2}", UserStats_TableName, startRowIndex, pageSize, AspNetProfilesSearchable_TableName);
                    break;
                default:
                    sql = string.Format(@"SELECT * " +
                                          " FROM {0} U INNER JOIN {3} P ON U.UserId = P.UserID " +
                                          " WHERE U.GameID = ?GameID AND P.UserAccountStatus = 1 " +
                                          " ORDER BY U.Score DESC, MatchPlayedCount DESC, WonMatchCount DESC, FidelityIndex DESC LIMIT {1},{2}", UserStats_TableName, startRowIndex, pageSize, AspNetProfilesSearchable_TableName);
                    break;
            }

            // Counts with the same join and filter as the page query, without LIMIT, so
            // totalRecords is the size of the whole filtered leaderboard.
            sqlCount = string.Format(@"SELECT COUNT(*) " +
                                      " FROM {0} U INNER JOIN {1} P ON U.UserId = P.UserID " +
                                      " WHERE U.GameID = ?GameID AND P.UserAccountStatus = 1 ", UserStats_TableName, AspNetProfilesSearchable_TableName);

            MySqlConnection conn = new MySqlConnection(connectionString);
            MySqlCommand cmd = new MySqlCommand(sql, conn);

            cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;

            MySqlDataReader reader = null;

            int ranking = 0;

            // Both branches give startRowIndex + 1: page 1 starts at 1, and page 3 of 20 starts at
            // 41, matching the row offset used in LIMIT.
            if(pageIndex == 1 )
                ranking = pageIndex;
            else
                ranking = startRowIndex + 1;

            // riempo i dati
            try
            {
                conn.Open();

                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    UserStats stats = new UserStats();

                    stats.GameID = this.gameID;
                    // Fields are read by column name from SELECT *; UserId is present in both
                    // joined tables and the indexer returns one of them, while the join condition
                    // keeps the two values equal.
                    stats.UserId = Convert.ToInt32(reader["UserId"]);
                    stats.Username = Convert.ToString(reader["Username"]);
                    stats.MatchPlayedCount = Convert.ToInt32(reader["MatchPlayedCount"]);
                    stats.WonMatchCount = Convert.ToInt32(reader["WonMatchCount"]);
                    stats.LostMatchCount = Convert.ToInt32(reader["LostMatchCount"]);
                    // Score is converted with Convert.ToInt32, which rounds any fractional value
                    // to a whole number before it is stored in UserStats.
                    stats.Score = Convert.ToInt32(reader["Score"]);
                    stats.AbandonCount = Convert.ToInt32(reader["AbandonCount"]);
                    stats.TechnicalAbandonCount = Convert.ToInt32(reader["TechnicalAbandonCount"]);
                    // The direct (float) unboxing requires the column to arrive as a
                    // single-precision value; a NULL or a double here throws InvalidCastException,
                    // which is not caught by the MySqlException handler.
                    stats.FidelityIndex = (float)reader["FidelityIndex"];
                    stats.SuspentionMatchIndex = (float)reader["SuspentionMatchIndex"];
                    stats.LastUpdateDate = Convert.ToDateTime(reader["LastUpdateDate"]); ;
                    stats.Position = ranking;

                    records.Add(stats);

                    // per la classifica
                    ranking++;
                }

                // The first reader is closed before the count command runs, because the connection
                // can have only one open reader at a time.
                reader.Close();

                // Reuses the still-open connection; a new command carries the count query and
                // binds GameID again.
                cmd = new MySqlCommand(sqlCount, conn);
                cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
                reader = cmd.ExecuteReader();

                reader.Read();
                totalRecords = Convert.ToInt32(reader[0]);
            }
            catch (MySqlException e)
            {
                // Logged and not rethrown: the caller gets the rows read before the failure, and
                // totalRecords stays 0 if the count query did not complete.
                VelveMex.Debug.ExceptionLogger.Instance.Log(e.ToString(), "PlayerDataGateway - GetBestUsersScore");
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close();
 
            }

            return records;
        }

        /// <summary>
        /// Insert a new User Score.
        /// </summary>
        /// <param name="username"></param>
        public void InsertUserScore(string username, bool isNew, int matchPlayedCount, int wonMatchCount, int lostMatchCount , float score , int abandonCount , float fidelityIndex)
        {
            // Writes the given statistics into userstats for the current game; isNew picks INSERT
            // or UPDATE with no existence check, so the caller must already know whether the row
            // exists, for example from GetUserScore's exists flag. An unknown user name makes the
            // call do nothing.
            MembershipUser user = Membership.GetUser(username);

            if (user != null)
            {
                // With isNew false and no matching row, the UPDATE affects 0 rows and completes
                // without an error, so nothing is stored.
                if (isNew)
                {
                    MySqlConnection conn = new MySqlConnection(connectionString);


                    MySqlCommand cmd = new MySqlCommand("INSERT INTO " + UserStats_TableName +
                        " (GameID, UserId, MatchPlayedCount, WonMatchCount, LostMatchCount, Score, AbandonCount, TechnicalAbandonCount, FidelityIndex, SuspentionMatchIndex, LastUpdateDate, Username) " +
                        "VALUES (?GameID, ?UserId, ?MatchPlayedCount, ?WonMatchCount, ?LostMatchCount, ?Score, ?AbandonCount, ?TechnicalAbandonCount, ?FidelityIndex, ?SuspentionMatchIndex, ?LastUpdateDate, ?Username)", conn);

                    cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
                    cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

                    cmd.Parameters.Add("?MatchPlayedCount", MySqlDbType.Int32).Value = matchPlayedCount;
                    cmd.Parameters.Add("?WonMatchCount", MySqlDbType.Int32).Value = wonMatchCount;
                    cmd.Parameters.Add("?LostMatchCount", MySqlDbType.Int32).Value = lostMatchCount;

                    cmd.Parameters.Add("?Score", MySqlDbType.Float).Value = score;
                    cmd.Parameters.Add("?AbandonCount", MySqlDbType.Int32).Value = abandonCount;
                    // TechnicalAbandonCount and SuspentionMatchIndex are always written as 0 by
                    // this overload, in both the insert and the update branch, whatever the row
                    // held before.
                    cmd.Parameters.Add("?TechnicalAbandonCount", MySqlDbType.Int32).Value = 0;
                    cmd.Parameters.Add("?FidelityIndex", MySqlDbType.Float).Value = fidelityIndex;
                    cmd.Parameters.Add("?SuspentionMatchIndex", MySqlDbType.Float).Value = 0;
                    cmd.Parameters.Add("?LastUpdateDate", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                    cmd.Parameters.Add("?Username", MySqlDbType.VarChar, 255).Value = username;

                    try
                    {
                        conn.Open();

                        int ret = cmd.ExecuteNonQuery();

                        if (ret < 0)
                            throw new ProviderException("Impossibile creare il punteggio per l'utente");
                    }
                    catch (MySqlException e)
                    {
                        VelveMex.Debug.ExceptionLogger.Instance.Log(e, "InsertUserScore ");
                        throw;
                    }
                    finally
                    {

                        conn.Close();
                    }
                }
                else
                {
                    // Update branch: every listed column, including the two fixed zeros, is
                    // overwritten for this GameID and UserId.
                    MySqlConnection conn = new MySqlConnection(connectionString);

                    MySqlCommand cmd = new MySqlCommand("UPDATE " + UserStats_TableName + " SET MatchPlayedCount = ?MatchPlayedCount, " +
                                                        " WonMatchCount = ?WonMatchCount, " +
                                                        " LostMatchCount = ?LostMatchCount, " +
                                                        " Score = ?Score, " +
                                                        " AbandonCount = ?AbandonCount, " +
                                                        " TechnicalAbandonCount = ?TechnicalAbandonCount , " +
                                                        " FidelityIndex = ?FidelityIndex, " +
                                                        " SuspentionMatchIndex = ?SuspentionMatchIndex, " +
                                                        " LastUpdateDate = ?LastUpdateDate, " +
                                                        " Username = ?Username " +
                                                        " WHERE GameID = ?GameID AND UserId = ?UserId", conn);


                    cmd.Parameters.Add("?MatchPlayedCount", MySqlDbType.Int32).Value = matchPlayedCount;
                    cmd.Parameters.Add("?WonMatchCount", MySqlDbType.Int32).Value = wonMatchCount;
                    cmd.Parameters.Add("?LostMatchCount", MySqlDbType.Int32).Value = lostMatchCount;

                    cmd.Parameters.Add("?Score", MySqlDbType.Float).Value = score;
                    cmd.Parameters.Add("?AbandonCount", MySqlDbType.Int32).Value = abandonCount;
                    cmd.Parameters.Add("?TechnicalAbandonCount", MySqlDbType.Int32).Value = 0;
                    cmd.Parameters.Add("?FidelityIndex", MySqlDbType.Float).Value = fidelityIndex;
                    cmd.Parameters.Add("?SuspentionMatchIndex", MySqlDbType.Float).Value = 0;
                    cmd.Parameters.Add("?LastUpdateDate", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                    cmd.Parameters.Add("?Username", MySqlDbType.VarChar, 255).Value = username;
                    cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
                    cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

                    try
                    {
                        conn.Open();

                        // A MySqlException from either branch is logged and rethrown with throw;,
                        // and the connection is closed in finally either way.
                        int ret = cmd.ExecuteNonQuery();

                        if (ret < 0)
                            throw new ProviderException("Non è possibile aggiornare il punteggio per l'utente");
                    }
                    catch (MySqlException e)
                    {
                        VelveMex.Debug.ExceptionLogger.Instance.Log(e, "InsertUserScore ");
                        throw;
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Static lookup by numeric user id that does not use instance state: it reads the
        /// connection string from configuration and always queries GameID 1. exists tells whether a
        /// row was found; otherwise an empty UserStats is returned.
        /// </summary>
        public static UserStats GetUserScore(int userID, out bool exists)
        {
            exists = false;

            UserStats returnValue = new UserStats();

            string strSql = string.Format(@"SELECT * FROM {0} WHERE GameID = ?GameID AND UserId = ?UserID", UserStats_TableName);

            // Reads the "mySqlConnectionString" entry instead of the provider's connection string;
            // a missing entry throws NullReferenceException here, before the try block.
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;

            // Fixed at 1 and also written into the returned GameID, regardless of any gameID an
            // instance holds.
            int gameID = 1;

            MySqlConnection conn = new MySqlConnection(connectionString);
            MySqlCommand cmd = new MySqlCommand(strSql, conn);
            cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
            cmd.Parameters.Add("?UserID", MySqlDbType.Int32).Value = userID;

            MySqlDataReader reader = null;

            try
            {
                conn.Open();

                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    returnValue.GameID = gameID;
                    returnValue.UserId = Convert.ToInt32(reader["UserId"]);
                    returnValue.Username = Convert.ToString(reader["Username"]);
                    returnValue.MatchPlayedCount = Convert.ToInt32(reader["MatchPlayedCount"]);
                    returnValue.WonMatchCount = Convert.ToInt32(reader["WonMatchCount"]);
                    returnValue.LostMatchCount = Convert.ToInt32(reader["LostMatchCount"]);
                    returnValue.Score = Convert.ToInt32(reader["Score"]);
                    returnValue.AbandonCount = Convert.ToInt32(reader["AbandonCount"]);
                    returnValue.TechnicalAbandonCount = Convert.ToInt32(reader["TechnicalAbandonCount"]);
                    returnValue.FidelityIndex = (float)reader["FidelityIndex"];
                    returnValue.SuspentionMatchIndex = (float)reader["SuspentionMatchIndex"];
                    returnValue.LastUpdateDate = Convert.ToDateTime(reader["LastUpdateDate"]); ;

                    // Set only after every field has been read, so a conversion error part-way
                    // through leaves exists false while returnValue is partly filled.
                    exists = true;
                }
            }
            catch (Exception e)
            {
                // Every exception is logged and swallowed; the caller sees exists false and a
                // default UserStats.
                Debug.ExceptionLogger.Instance.Log(e, "GetUserScore ");
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// Finds the current game's statistics row by the Username column rather than by UserId, so
        /// it relies on the Username value that the InsertUserScore overloads write; Membership is
        /// not consulted.
        /// </summary>
        public UserStats GetUserScore(string username, out bool exists)
        {
            exists = false;

            UserStats returnValue = new UserStats();

            // Username is bound as a VarChar of length 255, the same size the insert methods use
            // for that column.
            string strSql = string.Format(@"SELECT * FROM {0} WHERE GameID = ?GameID AND Username = ?Username", UserStats_TableName);

            MySqlConnection conn = new MySqlConnection(connectionString);
            MySqlCommand cmd = new MySqlCommand(strSql, conn);
            cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
            cmd.Parameters.Add("?Username", MySqlDbType.VarChar, 255).Value = username;

            MySqlDataReader reader = null;

            try
            {
                conn.Open();

                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    returnValue.GameID = this.gameID;
                    returnValue.UserId = Convert.ToInt32(reader["UserId"]);
                    returnValue.Username = Convert.ToString(reader["Username"]);
                    returnValue.MatchPlayedCount = Convert.ToInt32(reader["MatchPlayedCount"]);
                    returnValue.WonMatchCount = Convert.ToInt32(reader["WonMatchCount"]);
                    returnValue.LostMatchCount = Convert.ToInt32(reader["LostMatchCount"]);
                    returnValue.Score = Convert.ToInt32(reader["Score"]);
                    returnValue.AbandonCount = Convert.ToInt32(reader["AbandonCount"]);
                    returnValue.TechnicalAbandonCount = Convert.ToInt32(reader["TechnicalAbandonCount"]);
                    returnValue.FidelityIndex = (float)reader["FidelityIndex"];
                    returnValue.SuspentionMatchIndex = (float)reader["SuspentionMatchIndex"];
                    returnValue.LastUpdateDate = Convert.ToDateTime(reader["LastUpdateDate"]); ;

                    exists = true;
                }
            }
            catch (Exception e)
            {
                Debug.ExceptionLogger.Instance.Log(e, "GetUserScore ");
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// Same insert-or-update logic as InsertUserScore, writing to userstats_secondary;
        /// TechnicalAbandonCount and SuspentionMatchIndex are again always stored as 0, and an
        /// unknown user name makes the call do nothing.
        /// </summary>
        public void InsertUserSecondaryScore(string username, bool isNew, int matchPlayedCount, int wonMatchCount, int lostMatchCount, float score, int abandonCount, float fidelityIndex)
        {
            MembershipUser user = Membership.GetUser(username);

            if (user != null)
            {
                if (isNew)
                {
                    MySqlConnection conn = new MySqlConnection(connectionString);


                    MySqlCommand cmd = new MySqlCommand("INSERT INTO " + UserStatsSecondary_TableName +
                        " (GameID, UserId, MatchPlayedCount, WonMatchCount, LostMatchCount, Score, AbandonCount, TechnicalAbandonCount, FidelityIndex, SuspentionMatchIndex, LastUpdateDate, Username) " +
                        "VALUES (?GameID, ?UserId, ?MatchPlayedCount, ?WonMatchCount, ?LostMatchCount, ?Score, ?AbandonCount, ?TechnicalAbandonCount, ?FidelityIndex, ?SuspentionMatchIndex, ?LastUpdateDate, ?Username)", conn);

                    cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
                    cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

                    cmd.Parameters.Add("?MatchPlayedCount", MySqlDbType.Int32).Value = matchPlayedCount;
                    cmd.Parameters.Add("?WonMatchCount", MySqlDbType.Int32).Value = wonMatchCount;
                    cmd.Parameters.Add("?LostMatchCount", MySqlDbType.Int32).Value = lostMatchCount;

                    cmd.Parameters.Add("?Score", MySqlDbType.Float).Value = score;
                    cmd.Parameters.Add("?AbandonCount", MySqlDbType.Int32).Value = abandonCount;
                    cmd.Parameters.Add("?TechnicalAbandonCount", MySqlDbType.Int32).Value = 0;
                    cmd.Parameters.Add("?FidelityIndex", MySqlDbType.Float).Value = fidelityIndex;
                    cmd.Parameters.Add("?SuspentionMatchIndex", MySqlDbType.Float).Value = 0;
                    cmd.Parameters.Add("?LastUpdateDate", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                    cmd.Parameters.Add("?Username", MySqlDbType.VarChar, 255).Value = username;

                    try
                    {
                        conn.Open();

                        int ret = cmd.ExecuteNonQuery();

                        if (ret < 0)
                            throw new ProviderException("Impossibile creare il punteggio per l'utente");
                    }
                    catch (MySqlException e)
                    {
                        VelveMex.Debug.ExceptionLogger.Instance.Log(e, "InsertUserSecondaryScore ");
                        throw;
                    }
                    finally
                    {

                        conn.Close();
                    }
                }
                else
                {
                    MySqlConnection conn = new MySqlConnection(connectionString);

                    MySqlCommand cmd = new MySqlCommand("UPDATE " + UserStatsSecondary_TableName + " SET MatchPlayedCount = ?MatchPlayedCount, " +
                                                        " WonMatchCount = ?WonMatchCount, " +
                                                        " LostMatchCount = ?LostMatchCount, " +
                                                        " Score = ?Score, " +
                                                        " AbandonCount = ?AbandonCount, " +
                                                        " TechnicalAbandonCount = ?TechnicalAbandonCount , " +
                                                        " FidelityIndex = ?FidelityIndex, " +
                                                        " SuspentionMatchIndex = ?SuspentionMatchIndex, " +
                                                        " LastUpdateDate = ?LastUpdateDate, " +
                                                        " Username = ?Username " +
                                                        " WHERE GameID = ?GameID AND UserId = ?UserId", conn);


                    cmd.Parameters.Add("?MatchPlayedCount", MySqlDbType.Int32).Value = matchPlayedCount;
                    cmd.Parameters.Add("?WonMatchCount", MySqlDbType.Int32).Value = wonMatchCount;
                    cmd.Parameters.Add("?LostMatchCount", MySqlDbType.Int32).Value = lostMatchCount;

                    cmd.Parameters.Add("?Score", MySqlDbType.Float).Value = score;
                    cmd.Parameters.Add("?AbandonCount", MySqlDbType.Int32).Value = abandonCount;
                    cmd.Parameters.Add("?TechnicalAbandonCount", MySqlDbType.Int32).Value = 0;
                    cmd.Parameters.Add("?FidelityIndex", MySqlDbType.Float).Value = fidelityIndex;
                    cmd.Parameters.Add("?SuspentionMatchIndex", MySqlDbType.Float).Value = 0;
                    cmd.Parameters.Add("?LastUpdateDate", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                    cmd.Parameters.Add("?Username", MySqlDbType.VarChar, 255).Value = username;
                    cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
                    cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

                    try
                    {
                        conn.Open();

                        int ret = cmd.ExecuteNonQuery();

                        if (ret < 0)
                            throw new ProviderException("Non è possibile aggiornare il punteggio per l'utente");
                    }
                    catch (MySqlException e)
                    {
                        VelveMex.Debug.ExceptionLogger.Instance.Log(e, "InsertUserSecondaryScore ");
                        throw;
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Same username-based lookup as GetUserScore, reading from userstats_secondary for the
        /// current game; exists is false, and an empty UserStats is returned, when there is no row
        /// or any exception occurs.
        /// </summary>
        public UserStats GetSecondaryUserScore(string username, out bool exists)
        {
            exists = false;

            UserStats returnValue = new UserStats();

            string strSql = string.Format(@"SELECT * FROM {0} WHERE GameID = ?GameID AND Username = ?Username", UserStatsSecondary_TableName);

            MySqlConnection conn = new MySqlConnection(connectionString);
            MySqlCommand cmd = new MySqlCommand(strSql, conn);
            cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
            cmd.Parameters.Add("?Username", MySqlDbType.VarChar, 255).Value = username;

            MySqlDataReader reader = null;

            try
            {
                conn.Open();

                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    returnValue.GameID = this.gameID;
                    returnValue.UserId = Convert.ToInt32(reader["UserId"]);
                    returnValue.Username = Convert.ToString(reader["Username"]);
                    returnValue.MatchPlayedCount = Convert.ToInt32(reader["MatchPlayedCount"]);
                    returnValue.WonMatchCount = Convert.ToInt32(reader["WonMatchCount"]);
                    returnValue.LostMatchCount = Convert.ToInt32(reader["LostMatchCount"]);
                    returnValue.Score = Convert.ToInt32(reader["Score"]);
                    returnValue.AbandonCount = Convert.ToInt32(reader["AbandonCount"]);
                    returnValue.TechnicalAbandonCount = Convert.ToInt32(reader["TechnicalAbandonCount"]);
                    returnValue.FidelityIndex = (float)reader["FidelityIndex"];
                    returnValue.SuspentionMatchIndex = (float)reader["SuspentionMatchIndex"];
                    returnValue.LastUpdateDate = Convert.ToDateTime(reader["LastUpdateDate"]); ;

                    exists = true;
                }
            }
            catch (Exception e)
            {
                Debug.ExceptionLogger.Instance.Log(e, "GetSecondaryUserScore ");
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// Return the information of chosen user.
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public ArrayList GetBestUsersSecondaryScore(int pageIndex, int pageSize, SortUserStatsBy sortBy, out int totalRecords)
        {
            // Same paging, sorting, ranking and total count as GetBestUsersScore, but over
            // userstats_secondary joined to the searchable profiles with UserAccountStatus 1.
            ArrayList records = new ArrayList();
            totalRecords = 0;

            int startRowIndex = 0;

            if (pageIndex > 0)
            {
                startRowIndex = (pageIndex - 1) * pageSize;
            }

            string sql = String.Empty;
            string sqlCount = string.Empty;

            switch (sortBy)
            {
                case SortUserStatsBy.Score:
                    sql = string.Format(@"SELECT * " +
                                          " FROM {0} U INNER JOIN {3} P ON U.UserId = P.UserID " +
                                          " WHERE U.GameID = ?GameID AND P.UserAccountStatus = 1 " +
                                          " ORDER BY U.Score DESC, MatchPlayedCount DESC, WonMatchCount DESC, FidelityIndex DESC LIMIT {1},{2}", UserStatsSecondary_TableName, startRowIndex, pageSize, AspNetProfilesSearchable_TableName);
                    break;
                case SortUserStatsBy.MatchPlayedCount:
                    sql = string.Format(@"SELECT * " +
                                          " FROM {0} U INNER JOIN {3} P ON U.UserId = P.UserID " +
                                          " WHERE U.GameID = ?GameID AND P.UserAccountStatus = 1 " +
                                          " ORDER BY MatchPlayedCount DESC, U.Score DESC, WonMatchCount DESC, FidelityIndex DESC LIMIT {1},{2}", UserStatsSecondary_TableName, startRowIndex, pageSize, AspNetProfilesSearchable_TableName);
                    break;
                case SortUserStatsBy.FidelityIndex:
                    sql = string.Format(@"SELECT * " +
                                          " FROM {0} U INNER JOIN {3} P ON U.UserId = P.UserID " +
                                          " WHERE U.GameID = ?GameID AND P.UserAccountStatus = 1 " +
                                          " ORDER BY FidelityIndex DESC, MatchPlayedCount DESC, U.Score DESC, WonMatchCount DESC LIMIT {1},{2}", UserStatsSecondary_TableName, startRowIndex, pageSize, AspNetProfilesSearchable_TableName);
                    break;
                default:
                    sql = string.Format(@"SELECT * " +
                                          " FROM {0} U INNER JOIN {3} P ON U.UserId = P.UserID " +
                                          " WHERE U.GameID = ?GameID AND P.UserAccountStatus = 1 " +
                                          " ORDER BY U.Score DESC, MatchPlayedCount DESC, WonMatchCount DESC, FidelityIndex DESC LIMIT {1},{2}", UserStatsSecondary_TableName, startRowIndex, pageSize, AspNetProfilesSearchable_TableName);
                    break;
            }

            // Counts the secondary table with the same filter as the page query, so totalRecords
            // matches what paging through all pages would show.
            sqlCount = string.Format(@"SELECT COUNT(*) " +
                                      " FROM {0} U INNER JOIN {1} P ON U.UserId = P.UserID " +
                                      " WHERE U.GameID = ?GameID AND P.UserAccountStatus = 1 ", UserStatsSecondary_TableName, AspNetProfilesSearchable_TableName);

            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;

            MySqlDataReader reader = null;

            int ranking = 0;

            if (pageIndex == 1)
                ranking = pageIndex;
            else
                ranking = startRowIndex + 1;

            // riempo i dati
            try
            {
                conn.Open();

                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    UserStats stats = new UserStats();

                    stats.GameID = this.gameID;
                    stats.UserId = Convert.ToInt32(reader["UserId"]);
                    stats.Username = Convert.ToString(reader["Username"]);
                    stats.MatchPlayedCount = Convert.ToInt32(reader["MatchPlayedCount"]);
                    stats.WonMatchCount = Convert.ToInt32(reader["WonMatchCount"]);
                    stats.LostMatchCount = Convert.ToInt32(reader["LostMatchCount"]);
                    stats.Score = Convert.ToInt32(reader["Score"]);
                    stats.AbandonCount = Convert.ToInt32(reader["AbandonCount"]);
                    stats.TechnicalAbandonCount = Convert.ToInt32(reader["TechnicalAbandonCount"]);
                    stats.FidelityIndex = (float)reader["FidelityIndex"];
                    stats.SuspentionMatchIndex = (float)reader["SuspentionMatchIndex"];
                    stats.LastUpdateDate = Convert.ToDateTime(reader["LastUpdateDate"]); ;
                    stats.Position = ranking;

                    records.Add(stats);

                    // per la classifica
                    ranking++;
                }

                reader.Close();

                cmd = new MySqlCommand(sqlCount, conn);
                cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
                reader = cmd.ExecuteReader();

                reader.Read();
                totalRecords = Convert.ToInt32(reader[0]);
            }
            catch (MySqlException e)
            {
                VelveMex.Debug.ExceptionLogger.Instance.Log(e.ToString(), "PlayerDataGateway - GetBestUsersSecondaryScore");
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close();

            }

            return records;
        }

        /// <summary>
        /// Returns up to ten archived rows for the current game and the given month, ordered by
        /// score, then win ratio, matches played and wins. Position runs from 1, and totalRecords
        /// is the number of rows actually read, so it is at most 10.
        /// </summary>
        public ArrayList GetHallOfFame(int month, int year, out int totalRecords)
        {
            ArrayList records = new ArrayList();
            totalRecords = 0;

            // Score is aliased to UserScore, which the loop reads back. PWon divides WonMatchCount
            // by MatchPlayedCount in SQL; MySQL's division gives a fractional result, and a
            // MatchPlayedCount of 0 gives NULL.
            string sql = string.Format(@"SELECT *, U.Score AS UserScore, (WonMatchCount / MatchPlayedCount) AS PWon " +
                                          " FROM {0} U INNER JOIN {1} P ON U.UserId = P.UserID " +
                                          " WHERE U.GameID = ?GameID AND P.UserAccountStatus = 1 AND U.ArchiveDate = ?ArchiveDate " +
                                          " ORDER BY UserScore DESC, PWon DESC, MatchPlayedCount DESC, WonMatchCount DESC LIMIT 10", UserStatsHallOfFame_TableName, AspNetProfilesSearchable_TableName);
            
            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
            // Archive rows are matched on the first day of the month. Example: month 3 and year
            // 2020 bind 2020-03-01. An invalid month makes the DateTime constructor throw before
            // the connection opens.
            cmd.Parameters.Add("?ArchiveDate", MySqlDbType.DateTime).Value = new DateTime(year, month, 1);

            MySqlDataReader reader = null;

            int ranking = 1;

            // riempo i dati
            try
            {
                conn.Open();

                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    UserStats stats = new UserStats();

                    stats.GameID = this.gameID;
                    stats.UserId = Convert.ToInt32(reader["UserId"]);
                    stats.Username = Convert.ToString(reader["Username"]);
                    stats.MatchPlayedCount = Convert.ToInt32(reader["MatchPlayedCount"]);
                    stats.WonMatchCount = Convert.ToInt32(reader["WonMatchCount"]);
                    stats.LostMatchCount = Convert.ToInt32(reader["LostMatchCount"]);
                    // Reads the UserScore alias rather than Score, and converts it to int as the
                    // leaderboard loaders do.
                    stats.Score = Convert.ToInt32(reader["UserScore"]);
                    stats.AbandonCount = Convert.ToInt32(reader["AbandonCount"]);
                    stats.TechnicalAbandonCount = Convert.ToInt32(reader["TechnicalAbandonCount"]);
                    stats.FidelityIndex = (float)reader["FidelityIndex"];
                    stats.SuspentionMatchIndex = (float)reader["SuspentionMatchIndex"];
                    stats.LastUpdateDate = Convert.ToDateTime(reader["LastUpdateDate"]); ;
                    stats.Position = ranking;

                    records.Add(stats);

                    // per la classifica
                    ranking++;

                    // Counted here rather than with a separate COUNT query, because the LIMIT of
                    // 10 caps the result anyway.
                    totalRecords++;
                }

            }
            catch (MySqlException e)
            {
                VelveMex.Debug.ExceptionLogger.Instance.Log(e.ToString(), "PlayerDataGateway - GetHallOfFame");
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close();

            }

            return records;
        }

        /// <summary>
        /// Same as GetHallOfFame but over userstats_secondary_archive: at most ten rows for the
        /// given month, numbered from 1, with totalRecords equal to the number read.
        /// </summary>
        public ArrayList GetSecondaryHallOfFame(int month, int year, out int totalRecords)
        {
            ArrayList records = new ArrayList();
            totalRecords = 0;

            string sql = string.Format(@"SELECT *, U.Score AS UserScore, (WonMatchCount / MatchPlayedCount) AS PWon " +
                                          " FROM {0} U INNER JOIN {1} P ON U.UserId = P.UserID " +
                                          " WHERE U.GameID = ?GameID AND P.UserAccountStatus = 1 AND U.ArchiveDate = ?ArchiveDate " +
                                          " ORDER BY UserScore DESC, PWon DESC, MatchPlayedCount DESC, WonMatchCount DESC LIMIT 10", UserStatsSecondaryHallOfFame_TableName, AspNetProfilesSearchable_TableName);

            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
            cmd.Parameters.Add("?ArchiveDate", MySqlDbType.DateTime).Value = new DateTime(year, month, 1);

            MySqlDataReader reader = null;

            int ranking = 1;

            // riempo i dati
            try
            {
                conn.Open();

                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    UserStats stats = new UserStats();

                    stats.GameID = this.gameID;
                    stats.UserId = Convert.ToInt32(reader["UserId"]);
                    stats.Username = Convert.ToString(reader["Username"]);
                    stats.MatchPlayedCount = Convert.ToInt32(reader["MatchPlayedCount"]);
                    stats.WonMatchCount = Convert.ToInt32(reader["WonMatchCount"]);
                    stats.LostMatchCount = Convert.ToInt32(reader["LostMatchCount"]);
                    stats.Score = Convert.ToInt32(reader["UserScore"]);
                    stats.AbandonCount = Convert.ToInt32(reader["AbandonCount"]);
                    stats.TechnicalAbandonCount = Convert.ToInt32(reader["TechnicalAbandonCount"]);
                    stats.FidelityIndex = (float)reader["FidelityIndex"];
                    stats.SuspentionMatchIndex = (float)reader["SuspentionMatchIndex"];
                    stats.LastUpdateDate = Convert.ToDateTime(reader["LastUpdateDate"]); ;
                    stats.Position = ranking;

                    records.Add(stats);

                    // per la classifica
                    ranking++;

                    totalRecords++;
                }

            }
            catch (MySqlException e)
            {
                VelveMex.Debug.ExceptionLogger.Instance.Log(e.ToString(), "PlayerDataGateway - GetSecondaryHallOfFame");
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close();

            }

            return records;
        }

		/// <summary>
		/// Remove players from match
		/// </summary>
		public void RemovePlayersFromMatch( int matchID )
		{
			// Deletes every membership row for the match in one statement without an explicit
			// transaction; it does not check how many rows were removed.
			MySqlConnection conn = new MySqlConnection(connectionString);

			MySqlCommand cmd = new MySqlCommand("DELETE FROM `" + Players_TableName + "` " +
				                                "WHERE `MatchID` = ?MatchID ", conn);

            cmd.Parameters.Add("?MatchID", MySqlDbType.Int32).Value = matchID;

			try
			{
				conn.Open();

				cmd.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				// Any failure is rethrown as a new Exception with the same message and the
				// original as InnerException, after finally has closed the connection.
				throw new Exception( e.Message, e);
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Remove players from match
		/// </summary>
		public void RemovePlayersFromMatch( string[] usernames, int matchID )
		{
			// Removes the listed users from the match inside one transaction; names that are not
			// seated are skipped instead of causing an error.
			MySqlConnection conn = new MySqlConnection(connectionString);

			MySqlCommand cmd = new MySqlCommand("DELETE FROM " + Players_TableName + " " +
				                                "WHERE UserId = ?UserId AND MatchID = ?MatchID ", conn);

			MySqlParameter UserIDParm = cmd.Parameters.Add("?UserId", MySqlDbType.Int32);
			MySqlParameter MatchIDParm = cmd.Parameters.Add("?MatchID", MySqlDbType.Int32);

			MySqlTransaction ms = null;

			try
			{
				conn.Open();
				ms = conn.BeginTransaction();
				cmd.Transaction = ms;

				foreach( string username in usernames )
				{
					// Each check opens its own connection outside the transaction, so it sees only
					// committed rows.
					if( IsPlayerInMatch(username, matchID) )
					{
						// An unknown user name makes GetUser return null and the cast throw, which
						// rolls back the deletions done earlier in this call.
						int id = (int) Membership.GetUser(username).ProviderUserKey; 

						UserIDParm.Value = id;
                        MatchIDParm.Value = matchID;

						cmd.ExecuteNonQuery();
					}
				}

				ms.Commit();
			}
			catch (Exception e)
			{
				try
				{
					ms.Rollback();
				}
				catch {}

				throw new Exception( e.Message, e);
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Remove player from match
		/// </summary>
		public void RemovePlayerFromMatch( string username, int matchID )
		{
			// When the user is not in the match the method returns without opening a connection or
			// reporting anything.
			if( IsPlayerInMatch(username, matchID)  )
			{
				MySqlConnection conn = new MySqlConnection(connectionString);

                MySqlCommand cmd = new MySqlCommand("DELETE FROM " + Players_TableName +
                    " WHERE UserId = ?UserId AND MatchID = ?MatchID ", conn);

				MySqlParameter UserIDParm = cmd.Parameters.Add("?UserId", MySqlDbType.Int32);
                MySqlParameter MatchIDParm = cmd.Parameters.Add("?MatchID", MySqlDbType.Int32);

				MySqlTransaction ms = null;

				try
				{
					conn.Open();
					ms = conn.BeginTransaction();
					cmd.Transaction = ms;

					int userID = (int) Membership.GetUser(username).ProviderUserKey; 

					UserIDParm.Value = userID;
					MatchIDParm.Value = matchID;

					cmd.ExecuteNonQuery();

					ms.Commit();
				}
				catch (Exception e)
				{
					try
					{
						ms.Rollback();
					}
					catch {}

					throw new Exception( e.Message, e);
				}
				finally
				{
					conn.Close();
				}
			}
		}

		/// <summary>
		/// Return a lsit of players in the specified match
		/// </summary>
		public string[] GetPlayersInMatch( int matchID )
		{
			// Returns user names in seat order for the match. The inner join with the match table
			// means rows whose MatchID has no match record are left out.
			MySqlConnection conn = new MySqlConnection(connectionString);
			// ORDER BY TablePosition returns seats in the order AddPlayersToMatch numbered them;
			// rows added by AddPlayerToMatch sort by whatever TablePosition holds for them.
			string strSql = string.Format(@"SELECT `UserId` " + 
								          " FROM `{0}` P INNER JOIN `{1}` M ON P.`MatchID` = M.`MatchID` " +
								          " WHERE M.`MatchID` = ?MatchID ORDER BY P.`TablePosition` ", 
				Players_TableName, Match_TableName);
	
			MySqlCommand cmd = new MySqlCommand(strSql, conn);
			cmd.Parameters.Add("?MatchID", MySqlDbType.Int32).Value = matchID;

			StringCollection usernames = new StringCollection();
				
			MySqlDataReader dr = null;
			int userID;

			try
			{
				conn.Open();

				dr = cmd.ExecuteReader();

				while (dr.Read()) 
				{
					userID = dr.GetInt32(0);
					// Resolves each numeric id through Membership.GetUser(object); an id that
					// Membership cannot find gives null, and reading UserName then throws, which
					// the catch turns into a ProviderException.
					usernames.Add( Membership.GetUser(userID).UserName );
				}
			}
			catch (Exception e)
			{	
				// Every failure, whether from SQL or from the Membership lookup, comes back as a
				// ProviderException carrying the original message and inner exception.
				throw new ProviderException(e.Message, e);
			}
			finally
			{
				if (dr != null)
					dr.Close();

				conn.Close();
			}

			// The StringCollection built in the loop becomes the returned string array; an empty
			// match gives an empty array.
			return Utility.ConvertToStringArray(usernames);
		}

		/// <summary>
		/// Ritorna la lista degli amici di un utente.
		/// </summary>
		/// <param name="userName">Nome dell'utente.</param>
		/// <returns>Ritorna la lista dei nomi degli amici.</returns>
		public ArrayList GetUserFriendsList(String userName)
		{
            // Returns the user names linked to this user through community_user_friends
            // (FriendID), limited to users whose ApplicationId equals the current gameID.
            ArrayList friends = new ArrayList();
			
			MySqlConnection cn = 
				new MySqlConnection(connectionString);

			MySqlDataReader dr = null;

			try
			{
				MembershipUser user = Membership.GetUser(userName);

				// UF.UserID is the owner of the list and UF.FriendID the listed friend; joining
				// aspnet_users on FriendID turns each friend id into a UserName.
				MySqlCommand cm = new MySqlCommand("SELECT UserName " +
					                                              "FROM " + AspNetUsers_TableName + " U " + 
					                                              " INNER JOIN " + UserFriendsList_TableName + " UF " +
					                                              " ON U.UserId = UF.FriendID " +
					                                              " WHERE U.ApplicationId = ?GameID AND UF.UserID = ?UserId ", cn);

                cm.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
                cm.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

				cn.Open();

				dr = cm.ExecuteReader();

				while(dr.Read())
				{
                    friends.Add(dr.GetString(0));
				}
			}
			catch( Exception e )
			{
				// Errors are logged and swallowed, so the caller receives the names read before
				// the failure, or an empty list; an unknown user name ends up here as well,
				// through the null user.
				Debug.ExceptionLogger.Instance.Log(e, " GetUserFriendsList ");
			}
			finally
			{
				if(dr != null)
					dr.Close();

				cn.Close();
			}

			return friends;
		}

		/// <summary>
		/// Ritorna la black list di un utente.
		/// </summary>
		/// <param name="userName">Nome dell'utente.</param>
		/// <returns>Ritorna la lista dei nomi degli utenti bloccati.</returns>
		public ArrayList GetUserBlackList(String userName)
		{
            // Same query shape as GetUserFriendsList over community_user_blacklist, joining on
            // BlackListedID; on any error the partly filled or empty list is returned.
            ArrayList blackList = new ArrayList();
			
			MySqlConnection cn = 
				new MySqlConnection(connectionString);

			MySqlDataReader dr = null;

			try
			{
				MembershipUser user = Membership.GetUser(userName);

				MySqlCommand cm = new MySqlCommand("SELECT UserName " +
					                                              "FROM " + AspNetUsers_TableName + " U " +
                                                  " INNER JOIN " + UserBlackList_TableName + " UF " +
					                                              " ON U.UserId = UF.BlackListedID " +
					                                              " WHERE U.ApplicationId = ?GameID AND UF.UserID = ?UserId ", cn);

                cm.Parameters.Add("?GameID", MySqlDbType.Int32).Value = gameID;
                cm.Parameters.Add("?UserId", MySqlDbType.Int32).Value = user.ProviderUserKey;

				cn.Open();

				dr = cm.ExecuteReader();

				while(dr.Read())
				{
                    blackList.Add(dr.GetString(0));
				}
			}
			catch( Exception e )
			{
				Debug.ExceptionLogger.Instance.Log(e, " GetUserBlackList ");
			}
			finally
			{
				if(dr != null)
					dr.Close();

				cn.Close();
			}

			return blackList;
		}

        /// <summary>
        /// Static check of the IsAdmin column for a user, matched case-insensitively through the
        /// lowered user name. Anything other than a stored 1, a missing row or a database error
        /// gives false.
        /// </summary>
        public static bool GetUserIsAdmin(string username)
        {
            bool ret = false;

            // Matches on loweredusername so that callers do not need to pass the stored casing;
            // the argument is lowercased below to match.
            string strSql = string.Format(@"SELECT ISAdmin FROM {0} WHERE loweredusername = ?LoweredUsername", AspNetUsers_TableName);

            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;

            MySqlConnection conn = new MySqlConnection(connectionString);
            MySqlCommand cmd = new MySqlCommand(strSql, conn);
            // username.ToLower() runs before the try block, so a null username throws
            // NullReferenceException to the caller instead of being logged.
            cmd.Parameters.Add("?LoweredUsername", MySqlDbType.VarChar).Value = username.ToLower();

            MySqlDataReader reader = null;

            try
            {
                conn.Open();
                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    // Only an exact 1 counts as admin; 0 or any other number gives false, while a
                    // NULL value throws inside Convert and ends up logged with false returned.
                    if (Convert.ToInt32(reader["IsAdmin"]) == 1)
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.ExceptionLogger.Instance.Log(e, "GetUserIsAdmin ");
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close();
            }

            return ret;
        }

        /// <summary>
        /// Same lookup as GetUserIsAdmin, reading IsHiddenObserver; true only when that column
        /// holds 1, and a null username throws before the try block.
        /// </summary>
        public static bool GetUserIsHiddenObserver(string username)
        {
            bool ret = false;

            string strSql = string.Format(@"SELECT ISHiddenObserver FROM {0} WHERE loweredusername = ?LoweredUsername", AspNetUsers_TableName);

            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;

            MySqlConnection conn = new MySqlConnection(connectionString);
            MySqlCommand cmd = new MySqlCommand(strSql, conn);
            cmd.Parameters.Add("?LoweredUsername", MySqlDbType.VarChar).Value = username.ToLower();

            MySqlDataReader reader = null;

            try
            {
                conn.Open();
                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();

                    if (Convert.ToInt32(reader["IsHiddenObserver"]) == 1)
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.ExceptionLogger.Instance.Log(e, "GetUserIsAdmin ");
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close();
            }

            return ret;
        }
        #endregion

        #region trial
        /// <summary>
        /// Builds the next guest name from the highest aspnet_serialsID. Example: a highest id of
        /// 41 gives "guest_00042"; an empty table gives "guest_00001". Any error returns an empty
        /// string.
        /// </summary>
        public static string GetTrialUsername()
        {
            string ret = "";
            // ifnull turns the NULL that Max returns on an empty table into 0, so the first guest
            // number is 1.
            string strSql = "SELECT ifnull(Max(aspnet_serialsID),0) FROM aspnet_serials ";

            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;
            MySqlConnection conn = new MySqlConnection(connectionString);
            MySqlCommand cmd = new MySqlCommand(strSql, conn);

            try
            {
                conn.Open();

                int id = Convert.ToInt32(cmd.ExecuteScalar());

                // The format pads to at least five digits; larger numbers print in full, so 123456
                // gives "guest_123456".
                ret = "guest_" + string.Format("{0:00000}", Convert.ToInt32(id + 1));
            }
            catch (Exception ex) { }
            finally
            {
                conn.Close();
            }

            return ret;
        }

        /// <summary>
        /// Stores the physical serial on the serial row whose username matches; null arguments are
        /// bound as empty strings, and errors are logged and not rethrown.
        /// </summary>
        public static void UpdateSerialNumberPhysical(string username, string serialNumberPhysical)
        {
            string strSql = "update aspnet_serials ";
            strSql += @"set SerialNumberPhysical = ?SerialNumberPhysical ";
            strSql += @"where username = ?Username";

            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;

            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand(strSql, conn);
            cmd.Parameters.Add("?SerialNumberPhysical", MySqlDbType.VarChar).Value = serialNumberPhysical ?? string.Empty;
            cmd.Parameters.Add("?Username", MySqlDbType.VarChar).Value = username ?? string.Empty;

            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Debug.ExceptionLogger.Instance.Log(e, "UpdateSerialNumberPhysical ");
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Decides whether an existing trial serial may log in, returning true and setting username
        /// only on success. It first checks and, if expired, lifts a stored ban, then checks the
        /// trial age and the abandon count, and finally records the access. Any exception makes it
        /// return false.
        /// </summary>
        public static bool ManageTrial(UserSerial userSerial, string hdSerial, string Email, out string username)
        {
            string strSql;
            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;
            // This 30 is replaced by BanDays in the ban branch and by 15 before the trial-age
            // check, so it never reaches a comparison unchanged.
            int trialDays = 30;
            DateTime lastAccessData;
            long actualDays;

            bool ret = false;
            string email = Email;
            username = "";

            try
            {
                // The address stored on the serial record replaces the Email argument, so all
                // notifications below go to the stored address.
                email = Convert.ToString(userSerial.Email);
                //verifico lo status
                if (Convert.ToInt32(userSerial.Status) == 1)
                {
                    // Status 1 is the value BanGuest writes, so this branch handles a banned
                    // serial, measuring the ban length from BanDays and its start from BanData.
                    trialDays = userSerial.BanDays;
                    lastAccessData = userSerial.BanData;

                    // Whole days between the ban start and the local current time.
                    actualDays = DateAndTime.DateDiff(DateInterval.Day, Convert.ToDateTime(lastAccessData), DateTime.Now);

                    // Still within the ban: access is refused. Example: BanDays 1 with BanData set
                    // today gives 0 days elapsed, so the method returns false.
                    if (actualDays <= trialDays)
                    {
                        ret = false;
                    }
                    else
                    {
                        // Ban expired: BanDays and Status are reset to 0 for the serial passed in
                        // hdSerial, and the code carries on to the normal trial checks.
                        strSql = "Update aspnet_serials set ";
                        strSql += "BanDays=0,";
                        strSql += "Status=0 ";
                        strSql = strSql + " where SerialNumber = ?SerialNumber";

                        MySqlConnection conn = new MySqlConnection(connectionString);

                        conn.Open();

                        MySqlCommand cmd = new MySqlCommand(strSql, conn);
                        cmd.Parameters.Add("?SerialNumber", MySqlDbType.VarChar).Value = hdSerial ?? string.Empty;

                        cmd.ExecuteNonQuery();

                        cmd.Dispose();

                        conn.Close();

                        // Lifting a ban also raises the abandon counter by one. Example with the
                        // default thresholds: a count of 8 triggers a 1-day ban, and lifting it
                        // makes the count 9, so the equality test against FirstBan does not fire
                        // again.
                        AddGuestAbbandon(userSerial.Username);

                        ret = true;
                    }
                }
                else
                {
                    // A serial that is not banned goes straight on to the trial-age and abandon
                    // checks.
                    ret = true;
                }

                if (ret)
                {
                    // The trial age is measured from FirstAccessData and compared against 15 days.
                    trialDays = 15;

                    lastAccessData = userSerial.FirstAccessData;
                    actualDays = DateAndTime.DateDiff(DateInterval.Day, Convert.ToDateTime(lastAccessData), DateTime.Now);
                    int AccessTimes = userSerial.AccessTimes;

                    // Days left in the trial. Example: a first access 10 days ago gives 15 - 10 =
                    // 5.
                    int MrktDays = (int)(trialDays - actualDays);

                    // Warning emails go out only when exactly 3 or 5 days remain; each successful
                    // call on such a day sends one, and SendEmailNotify picks the template from
                    // the number.
                    if (MrktDays == 3 || MrktDays == 5)
                    {
                        SendEmailNotify(MrktDays, email);
                    }

                    // From day 15 on, the trial-expired email (code 0) is sent and access is
                    // refused; username stays empty.
                    if (actualDays >= trialDays)
                    {
                        SendEmailNotify(0, email);
                        ret = false;
                    }
                    else
                    {
                        username = userSerial.Username;
                        // The abandon counter read here is compared with the thresholds;
                        // GetGuestAbbandon gives 0 when the row or value is missing.
                        int GuestAbbandon = GetGuestAbbandon(username);

                        int FirstBan = 8;
                        int SecondBan = 12;

                        // The initial 8 and 12 are overwritten here: GetFirstSecondBan returns the
                        // values from Version.config, or 8 and 12 itself when the file cannot be
                        // read.
                        GetFirstSecondBan(out FirstBan, out SecondBan);

                        // An exact match with FirstBan gives a 1-day ban and email code -5. With
                        // the defaults, counts from 9 to 12 pass, and only above 12 does the
                        // 10000-day ban below apply.
                        if (GuestAbbandon == FirstBan)
                        {
                            BanGuest(username, 1);
                            SendEmailNotify(-5, email);
                            ret = false;
                        }
                        else if (GuestAbbandon > SecondBan)
                        {
                            // Exceeding SecondBan gives a ban of 10000 days together with email
                            // code -8.
                            BanGuest(username, 10000);
                            SendEmailNotify(-8, email);
                            ret = false;
                        }
                        else
                        {
                            // Records the access: LastAccessData becomes the database's current
                            // time and AccessTimes is written as the value read earlier plus one,
                            // inlined as an integer.
                            strSql = "Update aspnet_serials set ";
                            strSql += "LastAccessData=now(),";
                            strSql += "AccessTimes=" + (AccessTimes + 1) + " ";
                            strSql = strSql + " where SerialNumber = ?SerialNumber";

                            MySqlConnection conn = new MySqlConnection(connectionString);

                            conn.Open();

                            MySqlCommand cmd = new MySqlCommand(strSql, conn);
                            cmd.Parameters.Add("?SerialNumber", MySqlDbType.VarChar).Value = hdSerial ?? string.Empty;

                            cmd.ExecuteNonQuery();

                            ret = true;

                            cmd.Dispose();

                            conn.Close();
                        }
                    }
                }
            }
            catch
            {
                // Any exception from the database, the configuration or the email step makes the
                // whole check fail; username may already hold the stored name at that point.
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Loads the serial row whose SerialNumber matches; a null hdSerial is bound as an empty
        /// string, and on any exception the default-constructed UserSerial is returned.
        /// </summary>
        public static UserSerial GetTrialerBySerial(string hdSerial)
        {
            UserSerial retVal = new UserSerial();

            MySqlDataReader reader = null;

            string strSql = @"Select * from aspnet_serials where SerialNumber = ?SerialNumber";

            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;

            MySqlConnection conn = new MySqlConnection(connectionString);
            MySqlCommand cmd = new MySqlCommand(strSql, conn);
            cmd.Parameters.Add("?SerialNumber", MySqlDbType.VarChar).Value = hdSerial ?? string.Empty;

            try
            {
                conn.Open();

                reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

                // The open reader is handed to the UserSerial constructor, which builds the object
                // from it; the reader and connection are closed in finally after that.
                retVal = new UserSerial(reader);
            }
            catch { }
            finally
            {
                if (reader != null)
                    reader.Close();

                conn.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Entry point for a trial login. It extracts the logical and physical serials from the
        /// submitted text, looks for an existing serial row under either one and passes it to
        /// ManageTrial, or creates a new guest trial when neither is found. Returns true when
        /// access is granted, with username set to the account name.
        /// </summary>
        public static bool ValidateTrial(string hdSerial, string Email, out string username)
        {
            log4net.ILog logger = log4net.LogManager.GetLogger("DEBUG");

            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;

            bool ret = false;

            username = "";

            // Strips the opening and closing marker tags; the second pattern is written with an
            // escaped backslash. A null hdSerial throws here, before the try block.
            string localHD = hdSerial.Replace("<HDSerial>", "").Replace("<\\HDSerial>", "");
            string[] hd;

            string SerialNumber;
            string SerialNumberPhysical;
            UserSerial userSerial;

            try
            {
                // Splits on the "**|**" separator and drops empty pieces. Example:
                // "<HDSerial>A**|**B<\HDSerial>" gives SerialNumber "A" and SerialNumberPhysical
                // "B".
                hd = localHD.Split(new string[] { "**|**" }, System.StringSplitOptions.RemoveEmptyEntries);

                SerialNumber = "";
                SerialNumberPhysical = "";

                // Input with no parts after splitting is rejected at once with false.
                if (hd.Length > 0)
                    SerialNumber += hd[0];
                else
                    return false;

                if (hd.Length > 1)
                    SerialNumberPhysical += hd[1];

                // The first lookup uses SerialNumber exactly as received, before the substitution
                // below can change it.
                userSerial = GetTrialerBySerial(SerialNumber);

                try
                {
                    // When Crypto.Decrypt returns an empty string, the physical serial is used as
                    // SerialNumber for the rest of the method; an exception from Decrypt leaves
                    // SerialNumber as it was.
                    if (NetDevelop.Crypto.Decrypt(SerialNumber) == "")
                    {
                        SerialNumber = SerialNumberPhysical;
                    }
                }
                catch { }

                //cerco per il seriale legale
                if (userSerial.Username != "")
                {
                    // An existing row with no physical serial gets the current SerialNumber
                    // stored, both on the object and in the table.
                    if (userSerial.SerialNumberPhysical.Trim() == "")
                    {
                        userSerial.SerialNumberPhysical = SerialNumber;
                        UpdateSerialNumberPhysical(userSerial.Username, userSerial.SerialNumberPhysical);
                    }

                    // Found by the logical serial: ManageTrial then decides access, and its update
                    // statements match on the SerialNumber passed here.
                    ret = ManageTrial(userSerial, SerialNumber, Email, out username);



                }
                else
                {
                    // Second attempt, looking the row up by the physical serial when the logical
                    // one found no user.
                    userSerial = GetTrialerBySerial(SerialNumberPhysical);

                    if (userSerial.Username != "")
                    {
                        if (userSerial.SerialNumberPhysical.Trim() == "")
                        {
                            userSerial.SerialNumberPhysical = SerialNumber;
                            UpdateSerialNumberPhysical(userSerial.Username, userSerial.SerialNumberPhysical);
                        }

                        ret = ManageTrial(userSerial, SerialNumberPhysical, Email, out username);

                    }
                    else
                    {

                        string email = Email;

                        //nuovo trial
                        username = GetTrialUsername();

                        // The new row's SerialNumber column takes SerialNumber unless it is blank
                        // after trimming, in which case the physical serial is used.
                        string serial = "";

                        if (SerialNumber.Trim() != "")
                            serial = SerialNumber;
                        else
                            serial = SerialNumberPhysical;

                        // A new trial starts with all three dates set to now(), AccessTimes 1,
                        // BanDays 0 and Status 0, so ManageTrial treats it as unbanned with its 15
                        // days starting now.
                        string strSql = "Insert into aspnet_serials (SerialNumber,SerialNumberPhysical,FirstAccessData,";
                        strSql += "LastAccessData,AccessTimes,BanData,BanDays,Status,Username,Email)";
                        strSql += " values (";
                        strSql = strSql + "?Serial,";
                        strSql = strSql + "?SerialNumberPhysical,";
                        strSql += @"now(),";
                        strSql += @"now(),";
                        strSql += "1,";
                        strSql += "now(),";
                        strSql += "0,";
                        strSql += "0,";
                        strSql = strSql + "?Username,";
                        strSql = strSql + "?Email)";

                        MySqlConnection conn = new MySqlConnection(connectionString);

                        conn.Open();

                        MySqlCommand cmd = new MySqlCommand(strSql, conn);
                        cmd.Parameters.Add("?Serial", MySqlDbType.VarChar).Value = serial;
                        // The SerialNumberPhysical column receives SerialNumber, which at this
                        // point may already have been replaced by the physical serial.
                        cmd.Parameters.Add("?SerialNumberPhysical", MySqlDbType.VarChar).Value = SerialNumber;
                        cmd.Parameters.Add("?Username", MySqlDbType.VarChar).Value = username.ToLower();
                        cmd.Parameters.Add("?Email", MySqlDbType.VarChar).Value = email.ToLower();

                        cmd.ExecuteNonQuery();

                        ret = true;

                        // Code -1 selects the welcome template. If an exception occurs after
                        // GetTrialUsername, it is logged, false is returned, and username still
                        // holds the generated name.
                        SendEmailNotify(-1, Email);

                        cmd.Dispose();

                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.ExceptionLogger.Instance.Log(ex, "ValidateTrial ");
            }

            return ret;
        }

        /// <summary>
        /// Loads the two abandon thresholds that ManageTrial compares against, reading the "value"
        /// attribute of the first FirstBan and SecondBan elements in Version.config.
        /// </summary>
        protected static void GetFirstSecondBan(out int FirstBan, out int SecondBan)
        {
            try
            {
                VelveMex.CommunicationLayer.ChannelEventArgs cea = new VelveMex.CommunicationLayer.ChannelEventArgs();

                // The file is looked up in the folder of the assembly that contains
                // ChannelEventArgs; the instance created above is used only to reach that
                // assembly's location.
                System.IO.FileStream sr = new System.IO.FileStream(System.IO.Path.GetDirectoryName(cea.GetType().Assembly.Location) + @"\Version.config", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);

                System.Configuration.ConfigXmlDocument doc = new System.Configuration.ConfigXmlDocument();
                doc.Load(sr);
                System.Xml.XmlNode FirstNode = doc.GetElementsByTagName("FirstBan")[0];
                System.Xml.XmlNode SecondNode = doc.GetElementsByTagName("SecondBan")[0];

                FirstBan = Convert.ToInt32(FirstNode.Attributes["value"].Value);
                SecondBan = Convert.ToInt32(SecondNode.Attributes["value"].Value);

                doc = null;
                sr.Close();
                cea = null;
            }
            catch (Exception e)
            {
                // Any failure, such as a missing file, element or attribute, or a non-numeric
                // value, gives the defaults 8 and 12 and is logged.
                FirstBan = 8;
                SecondBan = 12;
                VelveMex.Debug.ExceptionLogger.Instance.Log(e, "GetFirstSecondBan");
            }

        }

        /// <summary>
        /// Adds one to the Abandon column of the serial row with this username; ManageTrial calls
        /// it each time it lifts an expired ban, and errors are logged and not rethrown.
        /// </summary>
        public static void AddGuestAbbandon(string username)
        {
            string strSql = "update aspnet_serials ";
            strSql += @"set Abandon = Abandon +1 ";
            strSql += @"where username = ?Username";

            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;

            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand(strSql, conn);
            cmd.Parameters.Add("?Username", MySqlDbType.VarChar).Value = username ?? string.Empty;

            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Debug.ExceptionLogger.Instance.Log(e, "AddGuestAbbandon ");
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Decreases the Abandon counter by one for this username; the Abandon&gt;0 condition keeps
        /// it from going below zero.
        /// </summary>
        public static void RemoveGuestAbbandon(string username)
        {
            string strSql = "update aspnet_serials ";
            strSql += @"set Abandon = Abandon - 1 ";
            // A row whose counter is already 0 is not matched, so the statement completes without
            // changing anything.
            strSql += @"where username = ?Username and Abandon>0";

            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;

            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand(strSql, conn);
            cmd.Parameters.Add("?Username", MySqlDbType.VarChar).Value = username ?? string.Empty;

            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Debug.ExceptionLogger.Instance.Log(e, "RemoveGuestAbbandon");
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Returns the Abandon counter for a username, or 0 when it is NULL, when there is no row,
        /// or when the query fails.
        /// </summary>
        public static int GetGuestAbbandon(string username)
        {
            int ret = 0;

            string strSql = "select ifnull(Abandon,0) ";
            strSql += @"from aspnet_serials ";
            strSql += @"where username = ?Username";

            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;
            MySqlConnection conn = new MySqlConnection(connectionString);
            MySqlCommand cmd = new MySqlCommand(strSql, conn);
            cmd.Parameters.Add("?Username", MySqlDbType.VarChar).Value = username ?? string.Empty;

            try
            {
                conn.Open();

                // ExecuteScalar yields null when no row matches, and Convert.ToInt32 turns that
                // null into 0.
                ret = Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception e)
            {
                Debug.ExceptionLogger.Instance.Log(e, "AddGuestAbbandon ");
            }
            finally
            {
                conn.Close();
            }

            return ret;
        }

        /// <summary>
        /// Bans the username's serial from now on for the given number of days by setting BanData,
        /// BanDays and Status 1, the state ManageTrial checks on the next login.
        /// </summary>
        public static void BanGuest(string username, int Days)
        {
            string strSql = "Update aspnet_serials set ";
            strSql += "BanData=now(),";
            // Days is an int inlined into the SQL text; the username stays a bound parameter.
            strSql += @"BanDays=" + Days + ",";
            strSql += "Status=1 ";
            strSql = strSql + " where username = ?Username";

            string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;

            MySqlConnection conn = new MySqlConnection(connectionString);

            MySqlCommand cmd = new MySqlCommand(strSql, conn);
            cmd.Parameters.Add("?Username", MySqlDbType.VarChar).Value = username ?? string.Empty;

            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Debug.ExceptionLogger.Instance.Log(e, "AddGuestAbbandon ");
            }
            finally
            {
                conn.Close();
            }
        }
        /// <summary>
        /// Sends a templated email picked by code: -1 welcome, -5 and -8 the two ban notices, 0
        /// trial expired, 3 expiring in three days, and any other value the five-day expiry
        /// template. Every failure is swallowed, so a missing template or a mail error never
        /// reaches ManageTrial or ValidateTrial.
        /// </summary>
        private static void SendEmailNotify(int MrktDays, string EmailTo)
        {
            try
            {
                string fileName = "";
                fileName = System.IO.Path.GetDirectoryName(typeof(PlayerDataGateway).Assembly.Location);

                // Templates are read from an Emails folder next to this assembly. The subject
                // chain below has no case for 3; 3 and 5 both take the final subject, which
                // includes the day count.
                if (MrktDays == -1)
                {
                    fileName += @"\Emails\Welcome.htm";
                }
                else if (MrktDays == -5)
                {
                    fileName += @"\Emails\Ban5.htm";
                }
                else if (MrktDays == -8)
                {
                    fileName += @"\Emails\Ban8.htm";
                }
                else if (MrktDays == 0)
                {
                    fileName += @"\Emails\TrialExpired.htm";
                }
                else if (MrktDays == 3)
                {
                    fileName += @"\Emails\TrialExpiring3.htm";
                }
                else
                {
                    fileName += @"\Emails\TrialExpiring5.htm";
                }

                System.IO.StreamReader sr = new System.IO.StreamReader(fileName);
                string html = sr.ReadToEnd();
                sr.Close();

                // Every |**DAYS**| placeholder is replaced by the code padded with spaces.
                // Example: code 3 turns the placeholder into " 3 ".
                html = html.Replace(@"|**DAYS**|", " " + MrktDays + " ");

                Mail signupMail = new Mail();

                // Sender address and SMTP server both come from appSettings ("sendEmail" and
                // "smtpServer"); the recipient is the address passed in.
                signupMail.EmailFrom = System.Configuration.ConfigurationManager.AppSettings["sendEmail"];
                signupMail.EmailTo = EmailTo;

                if (MrktDays == -1)
                {
                    signupMail.EmailSubjet = "BurracoWeb : Benvenuto nella nostra community";
                }
                else if (MrktDays == -5)
                {
                    signupMail.EmailSubjet = "BurracoWeb : Avviso ban per abbandono";
                }
                else if (MrktDays == -8)
                {
                    signupMail.EmailSubjet = "BurracoWeb : Espulsione per abbandono";
                }
                else if (MrktDays == 0)
                {
                    signupMail.EmailSubjet = "BurracoWeb : Il periodo di valutazione è scaduto";
                }
                else
                {
                    signupMail.EmailSubjet = "BurracoWeb : Il periodo di valutazione scade tra " + MrktDays + " giorni ";
                }


                signupMail.EmailBody = html;
                signupMail.EmailServer = System.Configuration.ConfigurationManager.AppSettings["smtpServer"];
                // Sending is the last step; an exception here is caught by the empty handler just
                // like a file or configuration error.
                signupMail.EmailSend(true);
            }
            catch (Exception ex) { }
        }
        #endregion

    }
}
