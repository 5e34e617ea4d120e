using System;
using System.Text.RegularExpressions;

namespace VelveMex.GameManagement.Types
{
	/// <summary>
	/// One physical playing card of the two decks: suit, value and the color of its back.
	/// Written as a self-closing &lt;c .../&gt; element holding no other '/'.
	/// </summary>
	public class Card
	{
		private Suit suit;
		private CardValue cardValue;
		private CardColor color;

		public Card()
		{
			suit = Suit.None;
			cardValue = CardValue.Undefined;
			color = CardColor.Red;
		}

		public Card(Suit suit, CardValue cardValue, CardColor color)
		{
			this.suit = suit;
			this.cardValue = cardValue;
			this.color = color;
		}

		public Suit Suit
		{
			get { return suit; }
			set { suit = value; }
		}

		public CardValue CardValue
		{
			get { return cardValue; }
			set { cardValue = value; }
		}

		public CardColor Color
		{
			get { return color; }
			set { color = value; }
		}

		/// <summary>
		/// One value per physical card: back color, suit and value together.
		/// </summary>
		public int ObjectKey
		{
			get { return (int)color * 1000 + (int)suit * 100 + (int)cardValue; }
		}

		public static Regex RegularExpression
		{
			get { return reCard; }
		}

		public string Serialize()
		{
			return string.Format(@"<c s=""{0}"" v=""{1}"" cl=""{2}"" />", (int)suit, (int)cardValue, (int)color);
		}

		public void Deserialize(string modelData)
		{
			Match m = reCard.Match(modelData);
			if (m.Success)
			{
				suit = (Suit)Convert.ToInt32(m.Groups["suit"].Value);
				cardValue = (CardValue)Convert.ToInt32(m.Groups["value"].Value);
				color = (CardColor)Convert.ToInt32(m.Groups["color"].Value);
			}
		}

		private static Regex reCard = new Regex(@"<c s=""(?<suit>\d+)"" v=""(?<value>\d+)"" cl=""(?<color>\d+)"" />", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	}
}
