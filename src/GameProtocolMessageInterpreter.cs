/*
 * Turns protocol text back into typed values: regexes pull match metadata, match details with
 * their seat list, and single tags out of a message body. Most parsers first give each out value a
 * default and overwrite it only where the text supplies one. The private helpers Value, PlayerId,
 * Number and Ids are shared by all command and event parsers, so they read <pid> and numeric tags
 * the same way. Bad text inside a found tag still throws from the Guid constructor or Convert.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using VelveMex.CommunicationLayer;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Reads what GameProtocolMessageFactory writes. A value missing from a body reads as its
	/// default (Guid.Empty, -1 for a number, false).
	/// </summary>
	public static class GameProtocolMessageInterpreter
	{
		/// <summary>
		/// Attributes must come in exactly this order, single-spaced and ending in ' /&gt;', or the
		/// match fails and the defaults stay. ao is one word, which Convert.ToBoolean accepts only
		/// as True or False, in any case.
		/// </summary>
		private static Regex reMatchMetadata = new Regex(@"<mm tp=""(?<tp>-?\d+)"" st=""(?<st>-?\d+)"" ao=""(?<ao>\w+)"" mid=""(?<mid>-?\d+)"" tid=""(?<tid>-?\d+)"" sid=""(?<sid>-?\d+)"" dt=""(?<dt>-?\d+)"" />", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Every attribute must be non-empty and in this order. The users group captures
		/// consecutive &lt;us .../&gt; elements that contain no slash before ' /&gt;', and the
		/// element must close with &lt;/mn&gt;.
		/// </summary>
		private static Regex reMatchDetails = new Regex(@"<mn id=""(?<matchId>[^""]+)"" ty=""(?<type>[^""]+)"" st=""(?<setType>[^""]+)"" ss=""(?<status>[^""]+)"" ns=""(?<numberOfSets>[^""]+)"" cs=""(?<currentSet>[^""]+)"" np=""(?<numberOfPlayers>[^""]+)"" no=""(?<numberOfObservers>[^""]+)"" ao=""(?<allowObservers>[^""]+)"">(?<users>(<us[^/]+ />)*)</mn>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// po takes only non-negative digits, so a seat with a negative position is left out of
		/// players.
		/// </summary>
		private static Regex reSeat = new Regex(@"<us id=""(?<id>[^""]+)"" po=""(?<po>\d+)"" />", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		#region Match metadata and details

		/// <summary>
		/// Metadata with no text (a session created with a name only) gives the defaults: type and
		/// set type NotSpecified, observers allowed, match id -1 (not a restored match), no
		/// tournament or challenge, a turn of 120.
		/// </summary>
		public static void ParseMatchMetadata(string metadata, out MatchType matchType, out MatchSetType matchSetType, out bool allowObservers, out int matchID, out int torneoID, out int sfidaID, out int durataTurno)
		{
			matchType = MatchType.NotSpecified;
			matchSetType = MatchSetType.NotSpecified;
			allowObservers = true;
			matchID = -1;
			torneoID = 0;
			sfidaID = 0;
			durataTurno = 120;

			// The pattern is not anchored, so the first <mm> anywhere in the text is read; null
			// reads as empty and gives the defaults.
			Match m = reMatchMetadata.Match(metadata ?? "");
			if (m.Success)
			{
				// Enum casts do not check the value, so a number with no MatchType member still
				// passes.
				matchType = (MatchType)Convert.ToInt32(m.Groups["tp"].Value);
				matchSetType = (MatchSetType)Convert.ToInt32(m.Groups["st"].Value);
				allowObservers = Convert.ToBoolean(m.Groups["ao"].Value);
				matchID = Convert.ToInt32(m.Groups["mid"].Value);
				torneoID = Convert.ToInt32(m.Groups["tid"].Value);
				sfidaID = Convert.ToInt32(m.Groups["sid"].Value);
				durataTurno = Convert.ToInt32(m.Groups["dt"].Value);
			}
		}

		/// <summary>
		/// Reads the first &lt;mn&gt; element of the text; false when there is none.
		/// </summary>
		public static bool ParseMatchDetails(string matchDetails, out Guid matchId, out MatchType matchType, out MatchSetType matchSetType, out MatchStatus matchStatus, out bool allowObservers, out int numberOfSets, out int currentSet, out int numberOfPlayers, out int numberOfObservers, out SortedList<Guid, OnTablePosition> players)
		{
			// players starts as an empty list, not null, so it can be enumerated after a false
			// return.
			matchId = Guid.Empty;
			matchType = MatchType.NotSpecified;
			matchSetType = MatchSetType.NotSpecified;
			matchStatus = MatchStatus.Created;
			allowObservers = true;
			numberOfSets = -1;
			currentSet = -1;
			numberOfPlayers = 0;
			numberOfObservers = 0;
			players = new SortedList<Guid, OnTablePosition>();

			Match m = reMatchDetails.Match(matchDetails ?? "");
			if (!m.Success)
				return false;

			// A matched id that is not a Guid throws a FormatException here.
			matchId = new Guid(m.Groups["matchId"].Value);
			matchType = (MatchType)Convert.ToInt32(m.Groups["type"].Value);
			matchSetType = (MatchSetType)Convert.ToInt32(m.Groups["setType"].Value);
			matchStatus = (MatchStatus)Convert.ToInt32(m.Groups["status"].Value);
			numberOfSets = Convert.ToInt32(m.Groups["numberOfSets"].Value);
			currentSet = Convert.ToInt32(m.Groups["currentSet"].Value);
			numberOfPlayers = Convert.ToInt32(m.Groups["numberOfPlayers"].Value);
			numberOfObservers = Convert.ToInt32(m.Groups["numberOfObservers"].Value);
			allowObservers = Convert.ToBoolean(m.Groups["allowObservers"].Value);
			// The indexer overwrites, so a repeated player id keeps its last seat: po 1 and then
			// po 3 leave position 3. players stays ordered by Guid, not by seat.
			foreach (Match seat in reSeat.Matches(m.Groups["users"].Value))
				players[new Guid(seat.Groups["id"].Value)] = (OnTablePosition)Convert.ToInt32(seat.Groups["po"].Value);
			return true;
		}

		#endregion

		#region Commands carrying only the player

		/// <summary>
		/// Each of these reads only the &lt;pid&gt; tag; a body without it gives Guid.Empty.
		/// </summary>
		public static void ParseCommandMessageShuffling(IMessage message, out Guid playerId) { playerId = PlayerId(message); }
		public static void ParseCommandMessageCutCardStack(IMessage message, out Guid playerId) { playerId = PlayerId(message); }
		public static void ParseCommandMessageDistributeCards(IMessage message, out Guid playerId) { playerId = PlayerId(message); }
		public static void ParseCommandMessageMakePozzetti(IMessage message, out Guid playerId) { playerId = PlayerId(message); }
		public static void ParseCommandMessageTakeCardFromStack(IMessage message, out Guid playerId) { playerId = PlayerId(message); }
		public static void ParseCommandMessageTakeDiscardSet(IMessage message, out Guid playerId) { playerId = PlayerId(message); }
		public static void ParseCommandMessageReadyToPlay(IMessage message, out Guid playerId) { playerId = PlayerId(message); }
		public static void ParseCommandMessagePlayerObservingMatch(IMessage message, out Guid playerId) { playerId = PlayerId(message); }
		public static void ParseCommandMessageAbandonRequest(IMessage message, out Guid playerId) { playerId = PlayerId(message); }
		public static void ParseCommandMessageSuspensionRequest(IMessage message, out Guid playerId) { playerId = PlayerId(message); }
		public static void ParseCommandMessageReadProfile(IMessage message, out Guid playerId) { playerId = PlayerId(message); }
		public static void ParseCommandMessageGetPlayerFriendsList(IMessage message, out Guid playerId) { playerId = PlayerId(message); }
		public static void ParseCommandMessageGetPlayerBlackList(IMessage message, out Guid playerId) { playerId = PlayerId(message); }

		#endregion

		#region Commands carrying more

		public static void ParseCommandMessageDiscardCard(IMessage message, out Guid playerId, out Card card)
		{
			playerId = PlayerId(message);
			// card stays null when nothing in the body matches Card.RegularExpression; only the
			// first match is deserialized.
			card = null;
			Match m = Card.RegularExpression.Match(message.Body ?? "");
			if (m.Success)
			{
				card = new Card();
				card.Deserialize(m.Value);
			}
		}

		public static void ParseCommandMessagePullDownCardSet(IMessage message, out Guid playerId, out CardSet cardSet)
		{
			playerId = PlayerId(message);
			// The whole body, <pid> included, goes to CardSet.Deserialize, with null read as
			// empty.
			cardSet = new CardSet();
			cardSet.Deserialize(message.Body ?? "");
		}

		public static void ParseCommandMessagePlayerChangeStatus(IMessage message, out Guid playerId, out int status)
		{
			playerId = PlayerId(message);
			// A -1 from a missing or empty <status> cannot be told apart from an explicit -1 in
			// the body.
			status = Number(message, "status");
		}

		public static void ParseCommandMessageSetPlayerPosition(IMessage message, out Guid playerId, out int position)
		{
			playerId = PlayerId(message);
			position = Number(message, "position");
		}

		public static void ParseCommandMessageSubstitution(IMessage message, out OnTablePosition position)
		{
			position = (OnTablePosition)Number(message, "position");
		}

		/// <summary>
		/// Every non-empty tag of the kind is collected in body order, with duplicates kept.
		/// </summary>
		public static void ParseCommandMessageQueryMatchInfo(IMessage message, out List<Guid> matchIds) { matchIds = Ids(message, "mid"); }
		public static void ParseCommandMessageQueryMatchChannelInfo(IMessage message, out List<Guid> channelIds) { channelIds = Ids(message, "cid"); }
		public static void ParseCommandMessageQueryPlayerProfiles(IMessage message, out List<Guid> playerIds) { playerIds = Ids(message, "pid"); }

		public static void ParseDocumentMessageResponseToPoll(IMessage message, out int responseCode)
		{
			responseCode = Number(message, "response");
		}

		#endregion

		#region Events

		/// <summary>
		/// The player of an event that carries it (&lt;pid&gt;); Guid.Empty when it carries none.
		/// </summary>
		public static void ParseEventMessagePlayer(IMessage message, out Guid playerId) { playerId = PlayerId(message); }

		public static void ParseEventMessageSetStarted(IMessage message, out int currentSet) { currentSet = Number(message, "set"); }

		/// <summary>
		/// Reads the seat event told to the room; in the one told inside the match the match id is
		/// Guid.Empty. isLeaving is true when the player left the seat.
		/// </summary>
		public static void ParseEventMessagePlayerPositionSet(IMessage message, out Guid playerId, out int position, out Guid matchId, out bool isLeaving)
		{
			playerId = PlayerId(message);
			position = Number(message, "position");
			string id = Value(message.Body, "matchguid");
			matchId = id.Length > 0 ? new Guid(id) : Guid.Empty;
			// This is an ordinal comparison with bool.TrueString. The tag name matches in any
			// case, but only the exact value True counts, so true or 1 reads as not leaving.
			isLeaving = Value(message.Body, "leaving") == bool.TrueString;
		}

		#endregion

		#region Helpers

		/// <summary>
		/// The text of the first &lt;tag&gt;...&lt;/tag&gt; in the body, or "".
		/// </summary>
		private static string Value(string body, string tag)
		{
			// [^<]* stops at the first '<', so content holding markup fails the match and gives an
			// empty string, as does an empty element; only the first occurrence is read.
			Match m = Regex.Match(body ?? "", "<" + tag + ">(?<v>[^<]*)</" + tag + ">", RegexOptions.IgnoreCase);
			return m.Success ? m.Groups["v"].Value : "";
		}

		private static Guid PlayerId(IMessage message)
		{
			string id = Value(message.Body, "pid");
			// Empty text means absent; any other text that is not a Guid throws from the Guid
			// constructor.
			return id.Length > 0 ? new Guid(id) : Guid.Empty;
		}

		private static int Number(IMessage message, string tag)
		{
			string number = Value(message.Body, tag);
			// Example: <position>3</position> gives 3, no tag gives -1, and text such as x throws
			// a FormatException.
			return number.Length > 0 ? Convert.ToInt32(number) : -1;
		}

		private static List<Guid> Ids(IMessage message, string tag)
		{
			List<Guid> ids = new List<Guid>();
			// Unlike Value, this pattern needs at least one character, so <mid></mid> is skipped
			// rather than read as Guid.Empty.
			foreach (Match m in Regex.Matches(message.Body ?? "", "<" + tag + ">(?<v>[^<]+)</" + tag + ">", RegexOptions.IgnoreCase))
				ids.Add(new Guid(m.Groups["v"].Value));
			return ids;
		}

		#endregion
	}
}
