/*
 * Builds protocol messages and their bodies from game values, for the server and for clients.
 * Every public builder funnels into two helpers: NewMessage for commands and events, or Response
 * for replies to a request. PlayerMessage and PlayerBody put the player element first, and
 * IdListMessage wraps each id in one tag. Free text passes through Esc before it enters a body.
 * The class has no fields, so an instance keeps no state between calls, and its methods can be
 * called in any order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using VelveMex.CommunicationLayer;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Builds the game protocol's messages and the strings they carry; GameProtocolMessageInterpreter
	/// reads them back. Bodies are single-line XML-like fragments: a player as &lt;pid&gt;, ids in
	/// 32-digit "N" form, enums as their int, booleans as True/False, cards, sets, stacks and scores
	/// as their own Serialize() text.
	/// A response carries the request's code and its MessageId as CorrelationId, and goes back
	/// through the request's container to the request's sender, or to the player it names when it
	/// hands that player cards.
	/// </summary>
	public class GameProtocolMessageFactory
	{
		#region Formats

		/// <summary>
		/// Session metadata of a match; a matchID other than -1 asks for a stored match to be resumed.
		/// </summary>
		public string FormatMatchMetadata(MatchType matchType, MatchSetType matchSetType, bool allowObservers, int matchID, int torneoID, int sfidaID, int durataTurno)
		{
			// Enums go out as their int value. The three ids after mid are written as the numbers
			// given, with no check.
			return string.Format("<mm tp=\"{0}\" st=\"{1}\" ao=\"{2}\" mid=\"{3}\" tid=\"{4}\" sid=\"{5}\" dt=\"{6}\" />",
				(int)matchType, (int)matchSetType, allowObservers, matchID, torneoID, sfidaID, durataTurno);
		}

		/// <summary>
		/// One &lt;mn&gt; element, in the attribute order ClientMatchChannel's regex reads, with one
		/// &lt;us id po /&gt; per occupied seat.
		/// </summary>
		public string FormatMatchDetails(Guid matchId, MatchType matchType, MatchSetType matchSetType, MatchStatus matchStatus, bool allowObservers, int numberOfSets, int currentSet, int numberOfPlayers, int numberOfObservers, IPlayer nord, IPlayer ovest, IPlayer sud, IPlayer est)
		{
			// Empty seats add nothing, so a reader must take each seat from its po attribute, not
			// from the element's place.
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("<mn id=\"{0}\" ty=\"{1}\" st=\"{2}\" ss=\"{3}\" ns=\"{4}\" cs=\"{5}\" np=\"{6}\" no=\"{7}\" ao=\"{8}\">",
				matchId.ToString("N"), (int)matchType, (int)matchSetType, (int)matchStatus, numberOfSets, currentSet, numberOfPlayers, numberOfObservers, allowObservers);
			// The seats are written in the order Nord, Est, Sud, Ovest, which differs from the
			// parameter order (nord, ovest, sud, est); each player is matched to its position
			// here, not by order.
			AppendSeat(sb, nord, OnTablePosition.Nord);
			AppendSeat(sb, est, OnTablePosition.Est);
			AppendSeat(sb, sud, OnTablePosition.Sud);
			AppendSeat(sb, ovest, OnTablePosition.Ovest);
			sb.Append("</mn>");
			return sb.ToString();
		}

		private void AppendSeat(StringBuilder sb, IPlayer player, OnTablePosition position)
		{
			// A null player means the seat is empty, so no us element is written for it.
			if (player != null)
				sb.AppendFormat("<us id=\"{0}\" po=\"{1}\" />", player.PlayerId.ToString("N"), (int)position);
		}

		public string FormatUserProfile(Guid playerId, IPlayerProfile profile, PlayerMatchStatus matchStatus)
		{
			// Only the username and the avatar URL are escaped. Score, gender and match status are
			// numbers: score as given, the other two as enum ints.
			return string.Format("<up id=\"{0}\" un=\"{1}\" sc=\"{2}\" gd=\"{3}\" av=\"{4}\" ms=\"{5}\" />",
				playerId.ToString("N"), Esc(profile.Username), profile.Score, (int)profile.Gender, Esc(profile.AvatarUrl), (int)matchStatus);
		}

		#endregion

		#region Commands (clients send them; the server parses them)

		/// <summary>
		/// Each command here carries only the player element; for example, a shuffle body is just
		/// the pid element holding the 32-digit id.
		/// </summary>
		public IMessage CreateCommandMessageShuffling(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.Shuffling, playerId, ""); }
		public IMessage CreateCommandMessageCutCardStack(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.CutCardStack, playerId, ""); }
		public IMessage CreateCommandMessageDistributeCards(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.DistributeCards, playerId, ""); }
		public IMessage CreateCommandMessageMakePozzetti(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.MakePozzetti, playerId, ""); }
		public IMessage CreateCommandMessageTakeCardFromStack(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.TakeCardFromStack, playerId, ""); }
		public IMessage CreateCommandMessageTakeDiscardSet(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.TakeDiscardSet, playerId, ""); }
		public IMessage CreateCommandMessageReadyToPlay(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.ReadyToPlay, playerId, ""); }
		public IMessage CreateCommandMessagePlayerObservingMatch(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.ObserveMatch, playerId, ""); }
		public IMessage CreateCommandMessageAbandonRequest(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.AbandonRequest, playerId, ""); }
		public IMessage CreateCommandMessageSuspensionRequest(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.SuspensionRequest, playerId, ""); }
		public IMessage CreateCommandMessageReadProfile(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.ReadProfile, playerId, ""); }
		public IMessage CreateCommandMessageGetPlayerFriendsList(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.QueryPlayerFriendsList, playerId, ""); }
		public IMessage CreateCommandMessageGetPlayerBlackList(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.QueryPlayerBlackList, playerId, ""); }
		public IMessage CreateCommandMessageQueryPlayerStoredMatches(Guid playerId) { return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.QueryPlayerStoredMatches, playerId, ""); }

		/// <summary>
		/// The card's own Serialize text follows the pid element unchanged.
		/// </summary>
		public IMessage CreateCommandMessageDiscardCard(Guid playerId, Card card)
		{
			return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.DiscardCard, playerId, card.Serialize());
		}

		public IMessage CreateCommandMessagePullDownCardSet(Guid playerId, CardSet cardSet)
		{
			return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.PullDownCardSet, playerId, cardSet.Serialize());
		}

		public IMessage CreateCommandMessagePlayerChangeStatus(Guid playerId, int status)
		{
			// The status is an int the caller has already chosen; no enum is cast here.
			return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.ChangePlayerStatus, playerId, string.Format("<status>{0}</status>", status));
		}

		public IMessage CreateCommandMessageSetPlayerPosition(Guid playerId, int position)
		{
			return PlayerMessage(MessageTypes.Command, GameProtocolMessageCodes.SetPlayerPosition, playerId, string.Format("<position>{0}</position>", position));
		}

		/// <summary>
		/// No player element is added: the body holds only the seat, as the int of the enum.
		/// </summary>
		public IMessage CreateCommandMessageSubstitution(OnTablePosition position)
		{
			return NewMessage(MessageTypes.Command, GameProtocolMessageCodes.Substitution, string.Format("<position>{0}</position>", (int)position));
		}

		/// <summary>
		/// These four requests have an empty body. Only the message code says what is asked.
		/// </summary>
		public IMessage CreateCommandMessageGetMatchDetails() { return NewMessage(MessageTypes.Command, GameProtocolMessageCodes.UpdateMatch, ""); }
		public IMessage CreateCommandMessageGetMatchDetailsForObserver() { return NewMessage(MessageTypes.Command, GameProtocolMessageCodes.UpdateMatchForObserver, ""); }
		public IMessage CreateCommandMessageGetAllCardStack() { return NewMessage(MessageTypes.Command, GameProtocolMessageCodes.GetAllCardsStack, ""); }
		public IMessage CreateCommandMessageGetMatchSteps() { return NewMessage(MessageTypes.Command, GameProtocolMessageCodes.GetMatchSteps, ""); }

		/// <summary>
		/// Each list gives one repeated element per id, in list order, with its own tag (mid, cid
		/// or pid). An empty list gives an empty body.
		/// </summary>
		public IMessage CreateCommandMessageQueryMatchInfo(List<Guid> matchIds) { return IdListMessage(GameProtocolMessageCodes.QueryMatchInfo, "mid", matchIds); }
		public IMessage CreateCommandMessageQueryMatchChannelInfo(List<Guid> channelIds) { return IdListMessage(GameProtocolMessageCodes.QueryMatchChannelInfo, "cid", channelIds); }
		public IMessage CreateCommandMessageQueryPlayerProfiles(List<Guid> playerIds) { return IdListMessage(GameProtocolMessageCodes.QueryPlayerProfiles, "pid", playerIds); }

		/// <summary>
		/// Asks the players a question: &lt;poll tl&gt; with one &lt;rs id tx /&gt; per allowed answer.
		/// </summary>
		public IMessage CreateCommandMessagePollRequest(string title, SortedList<int, string> allowedResponses)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("<poll tl=\"{0}\">", Esc(title));
			// SortedList enumerates by ascending key, so responses added as 2 then 1 are still
			// written as id 1 first.
			foreach (KeyValuePair<int, string> response in allowedResponses)
				sb.AppendFormat("<rs id=\"{0}\" tx=\"{1}\" />", response.Key, Esc(response.Value));
			sb.Append("</poll>");
			return NewMessage(MessageTypes.Command, GameProtocolMessageCodes.PollRequest, sb.ToString());
		}

		public IMessage CreateDocumentMessageResponseToPoll(int responseCode)
		{
			// Although it sits with the commands, this poll answer is sent as a Document message,
			// not a Command.
			return NewMessage(MessageTypes.Document, GameProtocolMessageCodes.ResponseToPoll, string.Format("<response>{0}</response>", responseCode));
		}

		#endregion

		#region Events

		/// <summary>
		/// These two events carry no player and have an empty body.
		/// </summary>
		public IMessage CreateEventMessageMatchStarted() { return NewMessage(MessageTypes.Event, GameProtocolMessageCodes.MatchStarted, ""); }
		public IMessage CreateEventMessageSuspensionRequestAllowed() { return NewMessage(MessageTypes.Event, GameProtocolMessageCodes.SuspensionRequestAllowed, ""); }
		/// <summary>
		/// Each event here is the pid element alone. It names who acted, and the code names what
		/// happened.
		/// </summary>
		public IMessage CreateEventMessageShuffling(Guid playerId) { return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.CardStackShuffled, playerId, ""); }
		public IMessage CreateEventMessageCardStackCutted(Guid playerId) { return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.CardStackCutted, playerId, ""); }
		public IMessage CreateEventMessageCardTakenFromStack(Guid playerId) { return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.CardTakenFromStack, playerId, ""); }
		public IMessage CreateEventMessageDiscardSetTaken(Guid playerId) { return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.DiscardSetTaken, playerId, ""); }
		public IMessage CreateEventMessagePozzettoTaken(Guid playerId) { return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.PozzettoTaken, playerId, ""); }
		public IMessage CreateEventMessageTurnFor(Guid playerId) { return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.PlayerTurnedFor, playerId, ""); }
		public IMessage CreateEventMessageReadyToPlay(Guid playerId) { return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.PlayerReadyToPlay, playerId, ""); }
		public IMessage CreateEventMessagePlayerObservingMatch(Guid playerId) { return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.PlayerObservingMatch, playerId, ""); }
		public IMessage CreateEventMessageAbandonRequestAllowed(Guid playerId) { return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.AbandonRequestAllowed, playerId, ""); }

		public IMessage CreateEventMessageCardDiscarded(Guid playerId, Card card)
		{
			return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.CardDiscarded, playerId, card.Serialize());
		}

		public IMessage CreateEventMessageCardsDistributed(Guid playerId, int numOfCards)
		{
			// The body holds only the count of cards dealt, not the cards themselves. Those go to
			// the player alone, in CreateResponseMessageDistributeCards.
			return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.CardsDistributed, playerId, string.Format("<nc>{0}</nc>", numOfCards));
		}

		public IMessage CreateEventMessagePozzettiMaked(Guid playerId, int numOfCards)
		{
			return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.PozzettiMaked, playerId, string.Format("<nc>{0}</nc>", numOfCards));
		}

		public IMessage CreateEventMessagePlayerChangedStatus(Guid playerId, int status)
		{
			return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.PlayerChangedStatus, playerId, string.Format("<status>{0}</status>", status));
		}

		/// <summary>
		/// The seat taken at the table, told inside the match.
		/// </summary>
		public IMessage CreateEventMessagePlayerPositionSet(Guid playerId, int position)
		{
			// This form and the room form below share the code and the pid/position prefix. The
			// room form then adds matchguid and leaving.
			return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.PlayerPositionSet, playerId, string.Format("<position>{0}</position>", position));
		}

		/// <summary>
		/// The seat taken or left, told to the room: adds the match and whether the player is leaving it.
		/// </summary>
		public IMessage CreateEventMessagePlayerPositionSet(Guid playerId, int position, Guid matchId, bool isLeaving)
		{
			// The match id uses the same "N" form as the player id. isLeaving goes out as True or
			// False.
			return PlayerMessage(MessageTypes.Event, GameProtocolMessageCodes.PlayerPositionSet, playerId,
				string.Format("<position>{0}</position><matchguid>{1}</matchguid><leaving>{2}</leaving>", position, matchId.ToString("N"), isLeaving));
		}

		public IMessage CreateEventMessageSetStarted(int currentSet)
		{
			return NewMessage(MessageTypes.Event, GameProtocolMessageCodes.SetStarted, string.Format("<set>{0}</set>", currentSet));
		}

		public IMessage CreateEventMessagePollCompleted(int winningResponse)
		{
			return NewMessage(MessageTypes.Event, GameProtocolMessageCodes.PollCompleted, string.Format("<response>{0}</response>", winningResponse));
		}

		public IMessage CreateEventMessageSetCompleted(ScoreTable nordSud, ScoreTable estOvest)
		{
			// Set end and match end share one body layout, built by Scores. Only the message code
			// tells them apart.
			return NewMessage(MessageTypes.Event, GameProtocolMessageCodes.SetCompleted, Scores(nordSud, estOvest));
		}

		public IMessage CreateEventMessageMatchFinished(ScoreTable nordSud, ScoreTable estOvest)
		{
			return NewMessage(MessageTypes.Event, GameProtocolMessageCodes.MatchFinished, Scores(nordSud, estOvest));
		}

		private string Scores(ScoreTable nordSud, ScoreTable estOvest)
		{
			// The Nord-Sud table always comes first, then Est-Ovest. Each is wrapped so a reader
			// can tell the two sides apart.
			return "<ns>" + nordSud.Serialize() + "</ns><eo>" + estOvest.Serialize() + "</eo>";
		}

		#endregion

		#region Responses

		public IMessage CreateResponseMessageReadProfile(IMessage request, Guid playerId, IPlayerProfile profile, PlayerMatchStatus matchStatus)
		{
			// The profile goes back only to the player who asked, through the request's container.
			return Response(request, request.SenderId, FormatUserProfile(playerId, profile, matchStatus));
		}

		public IMessage CreateResponseMessageGetPlayerFriendsList(IMessage request, ArrayList usernames) { return Response(request, request.SenderId, Usernames(usernames)); }
		public IMessage CreateResponseMessageGetPlayerBlackList(IMessage request, ArrayList usernames) { return Response(request, request.SenderId, Usernames(usernames)); }

		/// <summary>
		/// Each entry is cast to string by the foreach, so a non-string entry throws
		/// InvalidCastException. A null entry becomes an empty un element through Esc, and an empty
		/// list gives an empty body.
		/// </summary>
		private string Usernames(ArrayList usernames)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string username in usernames)
				sb.AppendFormat("<un>{0}</un>", Esc(username));
			return sb.ToString();
		}

		public IMessage CreateResponseMessageGetMatchDetails(IMessage request, Guid matchId, MatchType matchType, MatchSetType matchSetType, MatchStatus matchStatus, bool allowObservers, int numberOfSets, int currentSet, int numberOfPlayers, int numberOfObservers, IPlayer nord, IPlayer ovest, IPlayer sud, IPlayer est)
		{
			// The same mn element that FormatMatchDetails builds for other uses, sent only to the
			// requester.
			return Response(request, request.SenderId, FormatMatchDetails(matchId, matchType, matchSetType, matchStatus, allowObservers, numberOfSets, currentSet, numberOfPlayers, numberOfObservers, nord, ovest, sud, est));
		}

		/// <summary>
		/// What an observer sees: &lt;obs&gt; with the cards left in the stack, the match type, the
		/// side in turn and whether the hand has started; per side its score, pozzetto and sets on
		/// the table; the discard pile; per seat the cards in hand, can-discard and pozzetto flags.
		/// </summary>
		public IMessage CreateResponseMessageGetMatchDetailsForObserver(IMessage request, CardSet discardCardSet, int nordSudScore, Hashtable nordSudCardSetOnTable, int estOvestScore, Hashtable estOvestCardSetOnTable, int remainingCards, MatchType matchType, int nordCards, int sudCards, int estCards, int ovestCards, bool nordSudPozzettoTaken, bool estOvestPozzettoTaken, OnTablePosition sideInTurn, bool nordCanDiscard, bool sudCanDiscard, bool estCanDiscard, bool ovestCanDiscard, bool nordPozzettoTaken, bool sudPozzettoTaken, bool estPozzettoTaken, bool ovestPozzettoTaken, bool currentSetStarted)
		{
			StringBuilder sb = new StringBuilder();
			// The header holds the cards left, the match type and side in turn as ints, and
			// whether the current set has started.
			sb.AppendFormat("<obs rc=\"{0}\" tp=\"{1}\" sit=\"{2}\" css=\"{3}\">", remainingCards, (int)matchType, (int)sideInTurn, currentSetStarted);
			AppendSide(sb, "ns", nordSudScore, nordSudPozzettoTaken, nordSudCardSetOnTable);
			AppendSide(sb, "eo", estOvestScore, estOvestPozzettoTaken, estOvestCardSetOnTable);
			// The discard pile is written as the CardSet's own Serialize text inside dcs.
			sb.Append("<dcs>").Append(discardCardSet.Serialize()).Append("</dcs>");
			// The per-seat elements follow the order Nord, Est, Sud, Ovest. Each holds the cards
			// in hand (nc), the can-discard flag (cd) and the pozzetto flag (pt).
			sb.AppendFormat("<nord nc=\"{0}\" cd=\"{1}\" pt=\"{2}\" />", nordCards, nordCanDiscard, nordPozzettoTaken);
			sb.AppendFormat("<est nc=\"{0}\" cd=\"{1}\" pt=\"{2}\" />", estCards, estCanDiscard, estPozzettoTaken);
			sb.AppendFormat("<sud nc=\"{0}\" cd=\"{1}\" pt=\"{2}\" />", sudCards, sudCanDiscard, sudPozzettoTaken);
			sb.AppendFormat("<ovest nc=\"{0}\" cd=\"{1}\" pt=\"{2}\" />", ovestCards, ovestCanDiscard, ovestPozzettoTaken);
			sb.Append("</obs>");
			return Response(request, request.SenderId, sb.ToString());
		}

		/// <summary>
		/// For example, side "ns", score 120 and pozzetto not taken give an opening tag with
		/// sc="120" pt="False". The sets on the table follow, then the closing ns tag.
		/// </summary>
		private void AppendSide(StringBuilder sb, string side, int score, bool pozzettoTaken, Hashtable cardSetsOnTable)
		{
			sb.AppendFormat("<{0} sc=\"{1}\" pt=\"{2}\">", side, score, pozzettoTaken);
			// Only the Hashtable's values are written, and their keys are dropped. A Hashtable
			// gives no fixed order, so the sets may come out in any order.
			foreach (CardSet cardSet in cardSetsOnTable.Values)
				sb.Append(cardSet.Serialize());
			sb.AppendFormat("</{0}>", side);
		}

		/// <summary>
		/// The body is only the serialized cards or stack, with no player element; the requester is
		/// the destination.
		/// </summary>
		public IMessage CreateResponseMessageForSubstitution(IMessage request, CardSet cards) { return Response(request, request.SenderId, cards.Serialize()); }
		public IMessage CreateResponseMessageGetAllCardStack(IMessage request, CardStack cardStack) { return Response(request, request.SenderId, cardStack.Serialize()); }

		/// <summary>
		/// One &lt;step&gt; per saved state of the match (each already compressed).
		/// </summary>
		public IMessage CreateResponseMessageGetMatchSteps(IMessage request, ArrayList matchSteps)
		{
			StringBuilder sb = new StringBuilder();
			// Entries are cast to string and joined in list order. An empty list gives an empty
			// body.
			foreach (string step in matchSteps)
				sb.AppendFormat("<step>{0}</step>", step);
			return Response(request, request.SenderId, sb.ToString());
		}

		public IMessage CreateResponseMessageSetMatchPosition(IMessage request, Guid playerId, bool result)
		{
			// The answer is sent to the requester and names the player it concerns, followed by
			// the True or False result.
			return Response(request, request.SenderId, PlayerBody(playerId, string.Format("<result>{0}</result>", result)));
		}

		/// <summary>
		/// Unlike the other responses, these go to playerId and not to request.SenderId. The cards
		/// reach the player they are dealt to, while the request keeps its code and CorrelationId.
		/// </summary>
		public IMessage CreateResponseMessageCardSetPulledDown(IMessage request, Guid playerId, CardSet cardSet) { return Response(request, playerId, PlayerBody(playerId, cardSet.Serialize())); }
		public IMessage CreateResponseMessageDistributeCards(IMessage request, Guid playerId, CardSet cards) { return Response(request, playerId, PlayerBody(playerId, cards.Serialize())); }
		public IMessage CreateResponseMessageTakeACardFromStack(IMessage request, Guid playerId, Card card) { return Response(request, playerId, PlayerBody(playerId, card.Serialize())); }
		public IMessage CreateResponseMessageTakeDiscardCardSet(IMessage request, Guid playerId, CardSet discardSet) { return Response(request, playerId, PlayerBody(playerId, discardSet.Serialize())); }
		public IMessage CreateResponseMessageTakePozzetto(IMessage request, Guid playerId, CardSet pozzetto) { return Response(request, playerId, PlayerBody(playerId, pozzetto.Serialize())); }

		/// <summary>
		/// The poll's outcome told to the player who asked to abandon: no request is at hand, so
		/// the reply has the request's code but no CorrelationId.
		/// </summary>
		public IMessage CreateResponseMessageAbandonRequest(Guid playerId, bool allowed)
		{
			return PollOutcome(GameProtocolMessageCodes.AbandonRequest, playerId, allowed);
		}

		public IMessage CreateResponseMessageSuspensionRequest(Guid playerId, bool allowed)
		{
			return PollOutcome(GameProtocolMessageCodes.SuspensionRequest, playerId, allowed);
		}

		/// <summary>
		/// No request exists here, so the code is passed in. ContainerId and CorrelationId keep
		/// whatever Message sets by default. The destination is set after construction, because
		/// NewMessage sets only type, code and body.
		/// </summary>
		private IMessage PollOutcome(GameProtocolMessageCodes code, Guid playerId, bool allowed)
		{
			IMessage message = PlayerMessage(MessageTypes.Document, code, playerId, string.Format("<allowed>{0}</allowed>", allowed));
			message.DestinationId = playerId;
			return message;
		}

		#endregion

		#region Helpers

		private IMessage NewMessage(MessageTypes type, GameProtocolMessageCodes code, string body)
		{
			// The code is stored as an int, the same form Response copies from request.Code.
			IMessage message = new Message(type, (int)code);
			message.Body = body;
			return message;
		}

		private IMessage PlayerMessage(MessageTypes type, GameProtocolMessageCodes code, Guid playerId, string rest)
		{
			return NewMessage(type, code, PlayerBody(playerId, rest));
		}

		/// <summary>
		/// The pid element always comes first, so readers can take the player before the rest; rest
		/// may be empty.
		/// </summary>
		private string PlayerBody(Guid playerId, string rest)
		{
			return "<pid>" + playerId.ToString("N") + "</pid>" + rest;
		}

		private IMessage IdListMessage(GameProtocolMessageCodes code, string tag, List<Guid> ids)
		{
			// The tag goes in both the opening and closing positions of the format: for tag "pid",
			// each id becomes a pid element with the 32-digit id inside.
			StringBuilder sb = new StringBuilder();
			foreach (Guid id in ids)
				sb.AppendFormat("<{0}>{1}</{0}>", tag, id.ToString("N"));
			return NewMessage(MessageTypes.Command, code, sb.ToString());
		}

		private IMessage Response(IMessage request, Guid destinationId, string body)
		{
			// A response is always a Document message, whatever the request's type was, and it
			// keeps the request's code so the receiver can tell which request is answered.
			IMessage response = new Message(MessageTypes.Document, request.Code);
			// The request's MessageId becomes the CorrelationId, and the same ContainerId keeps
			// the reply in the request's container.
			response.CorrelationId = request.MessageId;
			response.ContainerId = request.ContainerId;
			response.DestinationId = destinationId;
			response.Body = body;
			return response;
		}

		/// <summary>
		/// Escapes free text (names, titles) so it cannot break the markup around it.
		/// </summary>
		private static string Esc(string text)
		{
			// The & must be replaced first. Otherwise the & in the entities added after it would
			// be escaped again. For example, a<b&"c" becomes a&lt;b&amp;&quot;c&quot;. A null
			// input gives an empty string.
			return (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
		}

		#endregion
	}
}
