/*
 * Contract for a single player, covering identity, seat, pozzetto and admin flags and a profile,
 * plus card operations performed on a CardStack. Operations that split or deal cards return them
 * through out parameters, so one call can produce two sets, or deal into two or four hands. Events
 * deliver cards as they arrive from dealing, from the stack, from the discard set or from a
 * pozzetto.
 */
using System;
using VelveMex.CommunicationLayer;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Summary description for IPlayer.
	/// </summary>
	public interface IPlayer
	{
		Guid PlayerId { get; }
		string Username { get; }
		OnTablePosition TablePosition { get; }
		bool HasPozzetto { get; }
		IPlayerProfile Profile { get; }
		Guid ObjectId { get;  }
		bool IsAdmin { get; }
		bool IsHiddenObserver { get; }
		
		event ChatMessageHandler ChatMessageReceived;
		event CardSetEventHandler CardsReceived;
		event CardEventHandler CardReceivedFromStack;
		event CardSetEventHandler DiscardSetReceived;
		event CardSetEventHandler PozzettoReceived;

		void Initialize();
		void Destroy();

		void Shuffle(CardStack cardStack);
        void CutCardStack(CardStack cardStack, out Card[] firstCardSet, out Card[] secondCardSet, int numOfCards);
		void DistributesCards(CardStack cardStack, out Card[] firstCardSet, out Card[] secondCardSet, int numOfCards);
		void DistributesCards(CardStack cardStack, out Card[] firstCardSet, out Card[] secondCardSet, out Card[] thirdCardSet, out Card[] fourthCardSet, int numOfCards);
		/// <summary>
		/// Takes the player's current cards and returns two sets, with separate counts given for
		/// the top and bottom one.
		/// </summary>
		void MakePozzetti(CardStack cardStack, Card[] currentCards, out Card[] topPozzetto, int numTopPozzetto, out Card[] bottomPozzetto, int numBottomPozzetto);
		Card TakeACardFromStack(CardStack cardStack);
		Card DiscardCard(Card card);

        void TakeDiscardCardSet(CardSet discardSet);
        void PullDownCardSet(CardSet cardSet);

		void TakePozzetto(CardSet pozzetto);
		
		void TurnFor();

		int GetUserScore();

		void ChangeStatus(PlayerPersonalStatus status);
		/// <summary>
		/// Sets the in-match status, which is separate from the personal status that ChangeStatus
		/// sets.
		/// </summary>
		void ChangeMatchStatus(PlayerMatchStatus matchStatus);
		void ReadyToPlay();
		void SetPosition(OnTablePosition position);
		void SendMessage(IMessage message);

		void SendChatMessage(string message);

		Card GetLastCardTaken();
		IPlayerProfile GetProfile();
	}
}
