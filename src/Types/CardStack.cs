using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

namespace VelveMex.GameManagement.Types
{
	/// <summary>
	/// The deck of a match: two decks of 52 cards (red and blue backs), each with two jolly,
	/// 108 cards in all. Cards are taken from the top (index 0).
	/// </summary>
	public class CardStack
	{
		private static Random random = new Random();
		private ArrayList cards;

		public CardStack()
		{
			cards = new ArrayList();
			foreach (CardColor color in new CardColor[] { CardColor.Red, CardColor.Blue })
			{
				for (int suit = (int)Suit.Cuori; suit <= (int)Suit.Picche; suit++)
				{
					for (int value = (int)CardValue.Two; value <= (int)CardValue.Ace; value++)
					{
						cards.Add(new Card((Suit)suit, (CardValue)value, color));
					}
				}
				cards.Add(new Card(Suit.Nero, CardValue.Jolly, color));
				cards.Add(new Card(Suit.Rosso, CardValue.Jolly, color));
			}
		}

		public int RemainingCardsCount
		{
			get { return cards.Count; }
		}

		public void Shuffle()
		{
			for (int i = cards.Count - 1; i > 0; i--)
			{
				int j = random.Next(i + 1);
				object tmp = cards[i];
				cards[i] = cards[j];
				cards[j] = tmp;
			}
		}

		/// <summary>
		/// Moves a random number of cards from the top to the bottom.
		/// </summary>
		public void Cut()
		{
			if (cards.Count < 2)
			{
				return;
			}
			int point = random.Next(1, cards.Count);
			ArrayList top = new ArrayList(cards.GetRange(0, point));
			cards.RemoveRange(0, point);
			cards.AddRange(top);
		}

		public Card GetCard()
		{
			Card card = (Card)cards[0];
			cards.RemoveAt(0);
			return card;
		}

		/// <summary>
		/// Deals numOfCards to each hand, one card at a time in turn.
		/// </summary>
		public void GetCardSets(out Card[] firstCardSet, out Card[] secondCardSet, int numOfCards)
		{
			Card[][] hands = Deal(2, numOfCards);
			firstCardSet = hands[0];
			secondCardSet = hands[1];
		}

		public void GetCardSets(out Card[] firstCardSet, out Card[] secondCardSet, out Card[] thirdCardSet, out Card[] fourthCardSet, int numOfCards)
		{
			Card[][] hands = Deal(4, numOfCards);
			firstCardSet = hands[0];
			secondCardSet = hands[1];
			thirdCardSet = hands[2];
			fourthCardSet = hands[3];
		}

		/// <summary>
		/// The top pozzetto comes from the top of the stack, the bottom one from its bottom.
		/// </summary>
		public void GetPozzetti(out Card[] topPozzetto, int numTopPozzetto, out Card[] bottomPozzetto, int numBottomPozzetto)
		{
			topPozzetto = new Card[numTopPozzetto];
			for (int i = 0; i < numTopPozzetto; i++)
			{
				topPozzetto[i] = GetCard();
			}
			bottomPozzetto = new Card[numBottomPozzetto];
			for (int i = 0; i < numBottomPozzetto; i++)
			{
				bottomPozzetto[i] = (Card)cards[cards.Count - 1];
				cards.RemoveAt(cards.Count - 1);
			}
		}

		private Card[][] Deal(int numOfHands, int numOfCards)
		{
			Card[][] hands = new Card[numOfHands][];
			for (int h = 0; h < numOfHands; h++)
			{
				hands[h] = new Card[numOfCards];
			}
			for (int i = 0; i < numOfCards; i++)
			{
				for (int h = 0; h < numOfHands; h++)
				{
					hands[h][i] = GetCard();
				}
			}
			return hands;
		}

		public string Serialize()
		{
			StringBuilder sb = new StringBuilder("<cst>");
			foreach (Card card in cards)
			{
				sb.Append(card.Serialize());
			}
			sb.Append("</cst>");
			return sb.ToString();
		}

		/// <summary>
		/// Replaces the cards held with the ones read, in their order.
		/// </summary>
		public void Deserialize(string modelData)
		{
			cards.Clear();
			foreach (Match m in Card.RegularExpression.Matches(modelData))
			{
				Card card = new Card();
				card.Deserialize(m.Value);
				cards.Add(card);
			}
		}
	}
}
