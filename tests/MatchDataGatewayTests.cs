/*
 * Runs MatchDataGateway against the test database. A created match is read back as its stored
 * model and as a per-user listing, and an update swaps its data and seated players. A left-match
 * record is set, read and cleared by username. The helpers look a match up in the list that
 * GetAllStoredMatches returns for one user id.
 */
using System;
using System.Collections;
using System.Linq;
using VelveMex.GameManagement.Gateways;
using VelveMex.GameManagement.Types;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	public class MatchDataGatewayTests
	{
		private static MatchDetails Stored(int userId, int matchID)
		{
			ArrayList stored = new MatchDataGateway().GetAllStoredMatches(userId);
			// Single throws when the match is missing from the user's list or listed twice, so the
			// call is itself a check.
			return stored.Cast<MatchDetails>().Single(d => d.ID == matchID);
		}

		private static bool IsStored(int userId, int matchID)
		{
			return new MatchDataGateway().GetAllStoredMatches(userId).Cast<MatchDetails>().Any(d => d.ID == matchID);
		}

		[Fact]
		public void SavedMatchReadsBackAndIsListedWithSeats()
		{
			string nord = Db.NewName("mdg"), est = Db.NewName("mdg");
			Db.AddUser(nord);
			int estId = Db.AddUser(est);
			DateTime date = new DateTime(2011, 3, 14, 21, 5, 30);
			MatchDataGateway gw = new MatchDataGateway();

			int matchID = gw.CreateMatch(new string[] { nord, est }, "<match>one</match>", date, MatchStatus.Started, MatchType.TwoPlayer, MatchSetType.DueSet, "Tavolo verde");

			Assert.Equal("<match>one</match>", gw.GetMatchModel(matchID));
			// The listing for est, second in the names array, reports position Est and gives all
			// names in array order.
			MatchDetails details = Stored(estId, matchID);
			Assert.Equal("Tavolo verde", details.Name);
			Assert.Equal(MatchType.TwoPlayer, details.Type);
			Assert.Equal(MatchSetType.DueSet, details.SetType);
			Assert.Equal(date, details.Date);
			Assert.Equal(OnTablePosition.Est, details.PlayerPosition);
			Assert.Equal(new string[] { nord, est }, details.PlayerNames);
		}

		[Fact]
		public void UpdateReplacesDataAndSeatedPlayers()
		{
			string nord = Db.NewName("mdg"), est = Db.NewName("mdg"), substitute = Db.NewName("mdg");
			Db.AddUser(nord);
			int estId = Db.AddUser(est);
			int substituteId = Db.AddUser(substitute);
			MatchDataGateway gw = new MatchDataGateway();
			int matchID = gw.CreateMatch(new string[] { nord, est }, "<match>one</match>", new DateTime(2011, 3, 14), MatchStatus.Started, MatchType.TwoPlayer, MatchSetType.UnSet, "Tavolo");

			gw.UpdateMatch(matchID, new string[] { nord, substitute }, "<match>two</match>", new DateTime(2011, 3, 15), MatchStatus.Suspended);

			Assert.Equal("<match>two</match>", gw.GetMatchModel(matchID));
			// est was dropped by the update, so the match no longer appears in est's list.
			Assert.False(IsStored(estId, matchID));
			MatchDetails details = Stored(substituteId, matchID);
			Assert.Equal(new DateTime(2011, 3, 15), details.Date);
			Assert.Equal(new string[] { nord, substitute }, details.PlayerNames);
		}

		[Fact]
		public void LeftMatchIsKeptUntilCleared()
		{
			string username = Db.NewName("mdg");
			Guid matchGuid = Guid.NewGuid();
			MatchDataGateway gw = new MatchDataGateway();
			int position;

			// Db.AddUser is not called for this name, yet the record is still stored and read back
			// by name.
			gw.SetLeavedMatch(username, matchGuid, (int)OnTablePosition.Sud);
			Assert.Equal(matchGuid, gw.GetLeavedMatch(username, out position));
			Assert.Equal((int)OnTablePosition.Sud, position);

			gw.ClearLeavedMatch(username);
			// After clearing, the read gives Guid.Empty and sets position to 0.
			Assert.Equal(Guid.Empty, gw.GetLeavedMatch(username, out position));
			Assert.Equal(0, position);
		}
	}
}
