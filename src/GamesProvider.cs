/*
 * Declares the abstract contract a games data store must fulfil: look up, create, delete and
 * update games by name or id, and list all games.
 */
using System.Collections;
using System.Configuration.Provider;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	public abstract class GamesProvider
	{
		#region Data Accessor Methods
		public abstract int GetGameId( string gameName );
		public abstract int CreateGame( string gameName, string gameDescription, out GamesCreateStatus status );
		public abstract bool DeleteGame( int gameID );
		public abstract bool UpdateGame( string gameName, string gameDescription, out GamesCreateStatus status );
		public abstract ICollection GetAllGames();
		#endregion
	}
}
