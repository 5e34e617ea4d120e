/*
 * Exercises PlayerDataGateway against the shared statistics tables. It covers single statistics
 * read by name, ranking, inserts and updates of the main and secondary statistics, paged
 * best-player lists, the monthly hall of fame, players seated in a match, friend and blacklists,
 * and the admin and hidden-observer flags. Rows are written with Db and raw SQL under fresh names,
 * and list results are filtered down to those names before comparing. The class runs in the
 * Statistics collection, which xUnit keeps from running alongside any other collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VelveMex.GameManagement.Gateways;
using VelveMex.GameManagement.Types;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	/// <summary>
	/// Classifiche e liste leggono tutte le righe del gioco: questi test non girano insieme ad altri.
	/// </summary>
	[CollectionDefinition("Statistics", DisableParallelization = true)]
	public class StatisticsCollection
	{
	}

	[Collection("Statistics")]
	public class PlayerDataGatewayTests
	{
		/// <summary>
		/// Supplies the random score band and archive year that keep the ranking and hall-of-fame
		/// rows apart from other rows in the same tables.
		/// </summary>
		private static readonly Random random = new Random();

		private static string[] Names(ArrayList records, params string[] usernames)
		{
			// Keeps only the given usernames, in the order the list has them: records [x, top, y,
			// mostPlayed] with names {top, mostPlayed} give [top, mostPlayed].
			return records.Cast<UserStats>().Select(s => s.Username).Where(usernames.Contains).ToArray();
		}

		private static ArrayList AllBest(PlayerDataGateway gw, SortUserStatsBy sortBy)
		{
			int total;
			// This call fetches a one-row page only to learn total. The next asks for page 1 with
			// total rows, which is the whole list.
			gw.GetBestUsersScore(1, 1, sortBy, out total);
			return gw.GetBestUsersScore(1, total, sortBy, out total);
		}

		private static int NewMatch()
		{
			// An empty names array creates a match with nobody seated, so each test adds its own
			// players.
			return new MatchDataGateway().CreateMatch(new string[0], "<match />", new DateTime(2011, 1, 1), MatchStatus.Started, MatchType.FourPlayer, MatchSetType.UnSet, "Tavolo");
		}

		[Fact]
		public void EachStatisticIsReadByUsername()
		{
			string u = Db.NewName("st");
			int id = Db.AddUser(u);
			// A raw insert in the table's column order. The 123.5 score reads back as 123.5
			// through GetScore but as 124 in UserStats.Score.
			Db.Scalar("INSERT INTO userstats VALUES (1, ?u, ?n, 10, 6, 4, 123.5, 2, 1, 4.5, 0.25, '2011-01-31')", "?u", id, "?n", u);
			PlayerDataGateway gw = new PlayerDataGateway();

			Assert.Equal(10, gw.GetMatchPlayedCount(u));
			Assert.Equal(6, gw.GetWonMatchCount(u));
			Assert.Equal(4, gw.GetLostMatchCount(u));
			Assert.Equal(123.5, gw.GetScore(u));
			Assert.Equal(2, gw.GetAbandonCount(u));
			Assert.Equal(1, gw.GetTecnichalAbandonCount(u));
			Assert.Equal(4.5f, gw.GetFidelityIndex(u));
			Assert.Equal(0.25f, gw.GetSuspensionMatchIndex(u));
			Assert.True(gw.ExistsUserScore(u));
			bool exists;
			UserStats byName = gw.GetUserScore(u, out exists);
			Assert.True(exists);
			// Static lookup by numeric id, compared field by field with the lookup by name.
			UserStats byId = PlayerDataGateway.GetUserScore(id, out exists);
			Assert.True(exists);
			foreach (UserStats stats in new UserStats[] { byName, byId })
			{
				Assert.Equal(new object[] { id, u, 10, 6, 4, 124f, 2, 1, 4.5f, 0.25f, new DateTime(2011, 1, 31) },
					new object[] { stats.UserId, stats.Username, stats.MatchPlayedCount, stats.WonMatchCount, stats.LostMatchCount, stats.Score, stats.AbandonCount, stats.TechnicalAbandonCount, stats.FidelityIndex, stats.SuspentionMatchIndex, stats.LastUpdateDate });
			}
		}

		[Fact]
		public void UserWithoutStatisticsReadsMinusOneCountsAndZeroScore()
		{
			string u = Db.NewName("st");
			Db.AddUser(u);
			PlayerDataGateway gw = new PlayerDataGateway();

			// With no statistics row, the count getters return -1, score and fidelity read 0, and
			// both existence checks report false.
			Assert.Equal(-1, gw.GetMatchPlayedCount(u));
			Assert.Equal(-1, gw.GetAbandonCount(u));
			Assert.Equal(0.0, gw.GetScore(u));
			Assert.Equal(0f, gw.GetFidelityIndex(u));
			Assert.False(gw.ExistsUserScore(u));
			bool exists;
			gw.GetUserScore(u, out exists);
			Assert.False(exists);
		}

		[Fact]
		public void RankingIsOnePlusPlayersWithHigherScore()
		{
			string first = Db.NewName("rk"), second = Db.NewName("rk"), tied = Db.NewName("rk");
			// Scores are whole numbers below 2^24, so score + 1 and score + 2 stay exact in a
			// float. First sits at score + 2 and the other two at score + 1. So, as long as no
			// other row sits at score + 2, second and tied each have exactly one more player above
			// them than first, and the tie shares one ranking.
			float score = random.Next(100000, 899990);
			Db.AddStats("userstats", Db.AddUser(first), first, score + 2, 1, 1, 1);
			Db.AddStats("userstats", Db.AddUser(second), second, score + 1, 1, 1, 1);
			Db.AddStats("userstats", Db.AddUser(tied), tied, score + 1, 5, 5, 1);
			PlayerDataGateway gw = new PlayerDataGateway();

			int ranking = gw.GetRanking(first);
			Assert.Equal(ranking + 1, gw.GetRanking(second));
			Assert.Equal(ranking + 1, gw.GetRanking(tied));
		}

		[Fact]
		public void InsertUserScoreAsNewWritesRow()
		{
			string u = Db.NewName("is");
			Db.AddUser(u);
			PlayerDataGateway gw = new PlayerDataGateway();

			// true writes a new row. The arguments land as played, won, lost, score, abandons and
			// fidelity, while technical abandons and the suspension index stay 0.
			gw.InsertUserScore(u, true, 10, 6, 4, 55f, 2, 3.5f);

			bool exists;
			UserStats stats = gw.GetUserScore(u, out exists);
			Assert.True(exists);
			Assert.Equal(new object[] { 10, 6, 4, 55f, 2, 0, 3.5f, 0f },
				new object[] { stats.MatchPlayedCount, stats.WonMatchCount, stats.LostMatchCount, stats.Score, stats.AbandonCount, stats.TechnicalAbandonCount, stats.FidelityIndex, stats.SuspentionMatchIndex });
		}

		[Fact]
		public void InsertUserScoreAsUpdateOverwritesRow()
		{
			string u = Db.NewName("is");
			Db.AddStats("userstats", Db.AddUser(u), u, 40f, 9, 5, 3f);
			PlayerDataGateway gw = new PlayerDataGateway();

			// false overwrites the row Db.AddStats wrote: played goes from 9 to 10 and score from
			// 40 to 55.
			gw.InsertUserScore(u, false, 10, 6, 4, 55f, 2, 3.5f);

			Assert.Equal(10, gw.GetMatchPlayedCount(u));
			Assert.Equal(6, gw.GetWonMatchCount(u));
			Assert.Equal(55.0, gw.GetScore(u));
			Assert.Equal(2, gw.GetAbandonCount(u));
			Assert.Equal(3.5f, gw.GetFidelityIndex(u));
		}

		[Fact]
		public void BestUsersFollowEachSortOrderAndOnlyApprovedAccounts()
		{
			string top = Db.NewName("bu"), topFewer = Db.NewName("bu"), mostPlayed = Db.NewName("bu"), mostFaithful = Db.NewName("bu"), notApproved = Db.NewName("bu");
			Db.AddStats("userstats", Db.AddUser(top), top, 300f, 12, 6, 1f);
			Db.AddStats("userstats", Db.AddUser(topFewer), topFewer, 300f, 10, 5, 1.5f);
			Db.AddStats("userstats", Db.AddUser(mostPlayed), mostPlayed, 200f, 30, 10, 2f);
			Db.AddStats("userstats", Db.AddUser(mostFaithful), mostFaithful, 100f, 20, 10, 3f);
			Db.AddStats("userstats", Db.AddUser(notApproved, 0), notApproved, 250f, 25, 10, 2.5f);
			PlayerDataGateway gw = new PlayerDataGateway();
			string[] mine = { top, topFewer, mostPlayed, mostFaithful, notApproved };

			// By Score, top and topFewer tie at 300, and top comes first with 12 played and 6 won
			// against 10 and 5. MatchPlayedCount orders 30, 20, 12, 10, and FidelityIndex orders
			// 3, 2, 1.5, 1. notApproved, created with 0, is missing from every list, though 250,
			// 25 and 2.5 would place it.
			Assert.Equal(new string[] { top, topFewer, mostPlayed, mostFaithful }, Names(AllBest(gw, SortUserStatsBy.Score), mine));
			Assert.Equal(new string[] { mostPlayed, mostFaithful, top, topFewer }, Names(AllBest(gw, SortUserStatsBy.MatchPlayedCount), mine));
			Assert.Equal(new string[] { mostFaithful, mostPlayed, topFewer, top }, Names(AllBest(gw, SortUserStatsBy.FidelityIndex), mine));
		}

		[Fact]
		public void BestUsersPageIsItsSliceOfTheListWithPositionsAndTotal()
		{
			// Five rows with scores 0 to 4 make the list reach at least page 2 of size 2.
			for (int i = 0; i < 5; i++)
			{
				string u = Db.NewName("pg");
				Db.AddStats("userstats", Db.AddUser(u), u, i, 1, 1, 1);
			}
			PlayerDataGateway gw = new PlayerDataGateway();
			ArrayList all = AllBest(gw, SortUserStatsBy.Score);

			int total;
			ArrayList page = gw.GetBestUsersScore(2, 2, SortUserStatsBy.Score, out total);

			Assert.Equal(all.Count, total);
			Assert.Equal(all.Cast<UserStats>().Skip(2).Take(2).Select(s => s.Username), page.Cast<UserStats>().Select(s => s.Username));
			// Positions count across the whole list: page 2 of size 2 skips two rows and numbers
			// its rows 3 and 4, not 1 and 2.
			Assert.Equal(new int[] { 3, 4 }, page.Cast<UserStats>().Select(s => s.Position));
			Assert.Equal(Enumerable.Range(1, all.Count), all.Cast<UserStats>().Select(s => s.Position));
		}

		[Fact]
		public void SecondaryScoresAreWrittenReadAndListedApart()
		{
			string u = Db.NewName("sc");
			Db.AddUser(u);
			PlayerDataGateway gw = new PlayerDataGateway();
			bool exists;

			gw.InsertUserSecondaryScore(u, true, 3, 2, 1, 20f, 0, 5f);
			// The second call, with false, replaces the values from the first, and the main
			// statistics still have no row for this user.
			gw.InsertUserSecondaryScore(u, false, 4, 3, 1, 30f, 1, 4f);

			UserStats stats = gw.GetSecondaryUserScore(u, out exists);
			Assert.True(exists);
			Assert.Equal(new object[] { 4, 3, 1, 30f, 1, 4f }, new object[] { stats.MatchPlayedCount, stats.WonMatchCount, stats.LostMatchCount, stats.Score, stats.AbandonCount, stats.FidelityIndex });
			gw.GetUserScore(u, out exists);
			Assert.False(exists);
			int total;
			gw.GetBestUsersSecondaryScore(1, 1, SortUserStatsBy.Score, out total);
			// The secondary best list contains u exactly once.
			Assert.Single(Names(gw.GetBestUsersSecondaryScore(1, total, SortUserStatsBy.Score, out total), u));
		}

		[Fact]
		public void HallOfFameIsTheMonthsTopTenByScoreThenWonShare()
		{
			// A random year from 2100 to 2998 gives a May that other archive rows are unlikely to
			// share.
			DateTime month = new DateTime(random.Next(2100, 2999), 5, 1);
			string fewerWon = Db.NewName("hf"), allWon = Db.NewName("hf"), notApproved = Db.NewName("hf"), otherMonth = Db.NewName("hf"), secondary = Db.NewName("hf");
			// Both score 2000. allWon won 4 of 4 and fewerWon 8 of 10, so allWon's share of 1.0
			// beats 0.8 and it comes first.
			Db.AddStats("userstats_archive", Db.AddUser(fewerWon), fewerWon, 2000f, 10, 8, 1, month);
			Db.AddStats("userstats_archive", Db.AddUser(allWon), allWon, 2000f, 4, 4, 1, month);
			// notApproved, the other month and the secondary archive row are left out of the main
			// hall, though the first two score 5000.
			Db.AddStats("userstats_archive", Db.AddUser(notApproved, 0), notApproved, 5000f, 4, 4, 1, month);
			Db.AddStats("userstats_archive", Db.AddUser(otherMonth), otherMonth, 5000f, 4, 4, 1, month.AddMonths(1));
			Db.AddStats("userstats_secondary_archive", Db.AddUser(secondary), secondary, 10f, 1, 1, 1, month);
			List<string> expected = new List<string> { allWon, fewerWon };
			// Nine more players score 1000 down to 992, giving eleven candidates; RemoveAt(10)
			// drops the one at 992 because the hall holds ten.
			for (int i = 0; i < 9; i++)
			{
				string u = Db.NewName("hf");
				Db.AddStats("userstats_archive", Db.AddUser(u), u, 1000f - i, 1, 1, 1, month);
				expected.Add(u);
			}
			expected.RemoveAt(10);
			PlayerDataGateway gw = new PlayerDataGateway();
			int total;

			ArrayList hall = gw.GetHallOfFame(month.Month, month.Year, out total);

			// total is the hall's size, 10, not the eleven eligible rows of that month.
			Assert.Equal(10, total);
			Assert.Equal(expected, hall.Cast<UserStats>().Select(s => s.Username));
			Assert.Equal(Enumerable.Range(1, 10), hall.Cast<UserStats>().Select(s => s.Position));
			Assert.Equal(new string[] { secondary }, gw.GetSecondaryHallOfFame(month.Month, month.Year, out total).Cast<UserStats>().Select(s => s.Username));
		}

		[Fact]
		public void PlayersAddedToMatchAreListedBySeatUnseatedFirst()
		{
			string a = Db.NewName("pm"), b = Db.NewName("pm"), single = Db.NewName("pm");
			Db.AddUser(a); Db.AddUser(b); Db.AddUser(single);
			int matchID = NewMatch();
			PlayerDataGateway gw = new PlayerDataGateway();

			gw.AddPlayersToMatch(new string[] { a, b }, matchID);
			gw.AddPlayerToMatch(single, matchID);

			// The player added alone is listed before the two added together.
			Assert.Equal(new string[] { single, a, b }, gw.GetPlayersInMatch(matchID));
			Assert.True(gw.IsPlayerInMatch(single, matchID));
		}

		[Fact]
		public void AddingAnAlreadySeatedPlayerFailsAndAddsNobody()
		{
			string seated = Db.NewName("pm"), other = Db.NewName("pm");
			Db.AddUser(seated); Db.AddUser(other);
			int matchID = NewMatch();
			PlayerDataGateway gw = new PlayerDataGateway();
			gw.AddPlayerToMatch(seated, matchID);

			// The batch fails on seated and other is not added either, so the batch applies all or
			// nothing; a second single add of seated also throws.
			Assert.ThrowsAny<Exception>(() => gw.AddPlayersToMatch(new string[] { other, seated }, matchID));
			Assert.ThrowsAny<Exception>(() => gw.AddPlayerToMatch(seated, matchID));
			Assert.Equal(new string[] { seated }, gw.GetPlayersInMatch(matchID));
		}

		[Fact]
		public void PlayersAreRemovedOneSeveralOrAll()
		{
			string a = Db.NewName("pm"), b = Db.NewName("pm"), c = Db.NewName("pm"), d = Db.NewName("pm");
			Db.AddUser(a); Db.AddUser(b); Db.AddUser(c); Db.AddUser(d);
			int matchID = NewMatch();
			PlayerDataGateway gw = new PlayerDataGateway();
			gw.AddPlayersToMatch(new string[] { a, b, c, d }, matchID);

			gw.RemovePlayerFromMatch(a, matchID);
			Assert.False(gw.IsPlayerInMatch(a, matchID));
			gw.RemovePlayersFromMatch(new string[] { b, c }, matchID);
			Assert.Equal(new string[] { d }, gw.GetPlayersInMatch(matchID));
			// The overload taking only the match id removes everyone left.
			gw.RemovePlayersFromMatch(matchID);
			Assert.Empty(gw.GetPlayersInMatch(matchID));
		}

		[Fact]
		public void FriendsAndBlackListNameUsersOfThisGame()
		{
			string u = Db.NewName("fl"), friend = Db.NewName("fl"), friend2 = Db.NewName("fl"), otherGame = Db.NewName("fl"), blocked = Db.NewName("fl");
			int id = Db.AddUser(u), friendId = Db.AddUser(friend), friend2Id = Db.AddUser(friend2), otherGameId = Db.AddUser(otherGame), blockedId = Db.AddUser(blocked);
			// Moving otherGame to ApplicationId 2 takes it out of the friends list, though its
			// friend row remains.
			Db.Scalar("UPDATE aspnet_users SET ApplicationId = 2 WHERE UserId = ?o", "?o", otherGameId);
			Db.Scalar("INSERT INTO community_user_friends (UserID, FriendID) VALUES (?u, ?f), (?u, ?g), (?u, ?o); INSERT INTO community_user_blacklist (UserID, BlackListedID) VALUES (?u, ?b)",
				"?u", id, "?f", friendId, "?g", friend2Id, "?o", otherGameId, "?b", blockedId);
			PlayerDataGateway gw = new PlayerDataGateway();

			// Both sides are sorted, since the order of the friends list is not checked.
			Assert.Equal(new string[] { friend, friend2 }.OrderBy(n => n), gw.GetUserFriendsList(u).Cast<string>().OrderBy(n => n));
			Assert.Equal(new string[] { blocked }, gw.GetUserBlackList(u).Cast<string>());
		}

		[Fact]
		public void AdminAndHiddenObserverFlagsAreReadByNameInAnyCase()
		{
			// The names start with "Fl", so ToUpper gives a different string, and the lookups
			// below show the flags are found in any letter case; an unknown name reads false.
			string admin = Db.NewName("Fl"), observer = Db.NewName("Fl");
			int adminId = Db.AddUser(admin), observerId = Db.AddUser(observer);
			Db.Scalar("UPDATE aspnet_users SET IsAdmin = 1 WHERE UserId = ?a; UPDATE aspnet_users SET IsHiddenObserver = 1 WHERE UserId = ?o", "?a", adminId, "?o", observerId);

			Assert.True(PlayerDataGateway.GetUserIsAdmin(admin.ToUpper()));
			Assert.False(PlayerDataGateway.GetUserIsHiddenObserver(admin));
			Assert.False(PlayerDataGateway.GetUserIsAdmin(observer));
			Assert.True(PlayerDataGateway.GetUserIsHiddenObserver(observer.ToUpper()));
			Assert.False(PlayerDataGateway.GetUserIsAdmin(Db.NewName("nobody")));
		}
	}
}
