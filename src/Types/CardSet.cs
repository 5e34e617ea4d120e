/*
 * Holds an ordered, mutable list of cards, identified by a Guid, with flags for tris and table
 * placement, a burraco type and a stored score. Cards are added, removed or looked up, sorted with
 * the two comparers below, and cloned. The set round-trips through a compact XML-like text whose
 * card elements come from Card's own serializer and parser, and the pattern that reads it back is
 * exposed for callers scanning larger messages.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

namespace VelveMex.GameManagement.Types
{
	public class CardSet
	{
		private ArrayList cards;
		private Guid cardSetId;
    private bool isOnPlayingTable;
    private bool isTris;
    private int score;
    private BurracoTypeEnum burracoType;

		public CardSet()
		{
			cards = new ArrayList();
      isOnPlayingTable = false;
			cardSetId = Guid.NewGuid();
      isTris = false;
      score = 0;
      burracoType = BurracoTypeEnum.none;
		}

		public CardSet(Card[] arrayCards)
		{
			cards = new ArrayList();
      isOnPlayingTable = false;
      isTris = false;
      score = 0;
      burracoType = BurracoTypeEnum.none;

			for(int i=0; i<arrayCards.Length; i++)
			{
				AddCard(arrayCards[i]);
			}

			cardSetId = Guid.NewGuid();
		}

		/// <summary>
		/// Keeps the given id instead of generating one, so a set can be rebuilt under a known id.
		/// </summary>
		public CardSet(Card[] arrayCards, Guid cardSetId)
		{
			cards = new ArrayList();
            isOnPlayingTable = false;
            isTris = false;
            score = 0;
            burracoType = BurracoTypeEnum.none;

			for(int i=0; i<arrayCards.Length; i++)
			{
				AddCard(arrayCards[i]);
			}

			this.cardSetId = cardSetId;
		}

		/// <summary>
		/// The setter installs the caller's list itself, so later changes through either reference
		/// affect both.
		/// </summary>
		public ArrayList ListOfPlayingCards
		{
			get { return cards; }
			set { cards = value; }
		}

		public Guid CardSetId
		{
			get { return cardSetId; }
			set { cardSetId = value; }
		}

		public int NumberOfCards
		{
      get { return cards.Count; }
		}

		public bool IsOnPlayingTable
		{
			get { return isOnPlayingTable; }
			set { isOnPlayingTable = value; }
		}

    public BurracoTypeEnum BurracoType
    {
      get { return burracoType; }
      set { burracoType = value; }
    }

    public bool IsTris
    {
      get { return isTris; }
      set { isTris = value; }
    }

    public int Score
    {
      get { return score; }
      set { score = value; }
    }

    public static Regex RegularExpression
    {
      get { return reCardSet; }
    }

		#region Methods for handling operations with Cards

		public void AddCard(Card card)
		{
			cards.Add(card);
		}

		public void AddCard(Card card, int position)
		{
			cards.Insert(position, card);
		}

		/// <summary>
		/// The loop keeps the last card whose ObjectKey matches, so only one card is removed even
		/// with duplicates; a card not present leaves the set unchanged.
		/// </summary>
		public void RemoveCard(Card card)
		{
			Card toRemove = null;
			foreach (Card cl in cards)
			{
                if (cl.ObjectKey == card.ObjectKey)
                    toRemove = cl;
			}

            if (toRemove != null)
            {
                
                cards.Remove(toRemove);
            }
		}

        /// <summary>
        /// Matches on ObjectKey, not on reference, and stops at the first hit.
        /// </summary>
        public bool ContainsCard(Card card) 
        {
            bool ret = false;
            foreach (Card cl in cards)
            {
                if (cl.ObjectKey == card.ObjectKey)
                {
                    ret = true;
                    break;
                }
            }

            return ret;
        }

		public void RemoveCard(int position)
		{
            cards.RemoveAt(position);
		}

		public void Clear()
		{
			cards.Clear();
		}
		#endregion

		public Card GetCard(int position)
		{
            return (Card)cards[position];
		}

		/// <summary>
		/// Computed by the rule engine on each call; it does not read the stored Score field.
		/// </summary>
		public int GetScore()
		{
			return VelveMex.GameManagement.RuleEngine.ApplicatedRule.GetScore(this, false);
		}

		public void SortBySuit()
		{
			IComparer myComparer = new SorterBySuit();
			cards.Sort(myComparer);
		}

		public void SortByValue()
		{
			IComparer myComparer = new SorterByValue();
			cards.Sort(myComparer);
		}

		/// <summary>
		/// The copy keeps the same CardSetId and holds the same Card objects. Changes made to a
		/// card therefore show in both sets, while adding or removing cards in one does not affect
		/// the other.
		/// </summary>
		public CardSet Clone()
		{
			CardSet clone = new CardSet();
      clone.BurracoType = this.BurracoType;
      clone.IsOnPlayingTable = this.IsOnPlayingTable;
      clone.IsTris = this.IsTris;
      clone.Score = this.Score;
      clone.CardSetId = this.CardSetId;
			for (int i = this.NumberOfCards, j = 0; j < i; j++)
			{
				Card card = (Card)cards[j];
				clone.AddCard(card);
			}

			return clone;
		}

    #region Serialization and Deserialization
    
    /// <summary>
    /// Writes a cs element with the id in 32-digit N form, the booleans as True or False, and the
    /// burraco type and score as ints. Each card's serialized form follows in list order.
    /// </summary>
    public string Serialize()
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat(@"<cs id=""{0}"" ist=""{1}"" isot=""{2}"" bt=""{3}"" sc=""{4}"">", this.CardSetId.ToString("N"), this.IsTris, this.IsOnPlayingTable, (int)this.BurracoType, this.Score);
      for (int i = 0; i < this.cards.Count; i++)
      {
        Card c = (Card)this.cards[i];
        sb.Append(c.Serialize());
      }
      sb.Append("</cs>");

      return sb.ToString();
    }

    /// <summary>
    /// Input that doesn't match the pattern leaves the set unchanged. On a match, the parsed cards
    /// are appended to those already held rather than replacing them.
    /// </summary>
    public void Deserialize(string modelData)
    {
      Match m = reCardSet.Match(modelData);
      if (m.Success)
      {
        this.cardSetId = new Guid(m.Groups["cardSetId"].Value);
        this.isTris = Convert.ToBoolean(m.Groups["isTris"].Value);
        this.isOnPlayingTable = Convert.ToBoolean(m.Groups["isOnTable"].Value);
        this.burracoType = (BurracoTypeEnum)Convert.ToInt32(m.Groups["burracoType"].Value);
        this.score = Convert.ToInt32(m.Groups["score"].Value);
        System.Text.RegularExpressions.MatchCollection cardModels = Card.RegularExpression.Matches(m.Groups["cards"].Value);
        foreach (Match cardModel in cardModels)
        {
          Card c = new Card();
          c.Deserialize(cardModel.Value);
          this.AddCard(c);
        }
      }
    }

    /// <summary>
    /// Attributes must appear in the order Serialize writes them. The cards group accepts only
    /// elements starting with c and closing with a slash, with no other slash inside.
    /// </summary>
    private static Regex reCardSet = new Regex(@"<cs id=""(?<cardSetId>[^""]+)"" ist=""(?<isTris>[^""]+)"" isot=""(?<isOnTable>[^""]+)"" bt=""(?<burracoType>[^""]+)"" sc=""(?<score>[^""]+)"">(?<cards>(<c[^/]*/>)*)</cs>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    #endregion

  }

	internal class SorterBySuit : IComparer
	{
		/// <summary>
		/// Compares by suit first, so cards of different suits are ordered by suit alone and cards
		/// of one suit by value.
		/// </summary>
		public int Compare(object x, object y)
		{
			int result = 0;
			Card cx = (Card)x;
			Card cy = (Card)y;
			if (cx.Suit == cy.Suit) 
			{
				result = cx.CardValue.CompareTo(cy.CardValue);
			} 
			else 
			{
				result = cx.Suit.CompareTo(cy.Suit);
			}
			return result;
		}
	}

	internal class SorterByValue : IComparer
	{
		/// <summary>
		/// Compares by value first, with suit breaking ties, so equal values sit together ordered
		/// by suit.
		/// </summary>
		public int Compare(object x, object y)
		{
			int result = 0;
			Card cx = (Card)x;
			Card cy = (Card)y;
			if (cx.CardValue == cy.CardValue) 
			{
				result = cx.Suit.CompareTo(cy.Suit);
			} 
			else 
			{
				result = cx.CardValue.CompareTo(cy.CardValue);
			}
			return result;
		}
	}
}
