using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement.RuleEngine
{
	/// <summary>
	/// Burraco scoring rules: the points of the cards and the bonus of a burraco.
	/// </summary>
	public class ApplicatedRule
	{
		public const int BURRACO_PURO_BONUS = 200;
		public const int BURRACO_SPORCO_BONUS = 100;

		/// <summary>
		/// Points of the cards of a set: 3 to 7 give 5, 8 to King 10, Ace 15, 2 (pinella) 20,
		/// jolly 30; with addBurracoBonus the set's burraco bonus is added.
		/// </summary>
		public static int GetScore(CardSet cardSet, bool addBurracoBonus)
		{
			int score = 0;
			foreach (Card card in cardSet.ListOfPlayingCards)
			{
				score += GetCardScore(card);
			}
			if (addBurracoBonus)
			{
				if (cardSet.BurracoType == BurracoTypeEnum.puro)
				{
					score += BURRACO_PURO_BONUS;
				}
				else if (cardSet.BurracoType == BurracoTypeEnum.sporco)
				{
					score += BURRACO_SPORCO_BONUS;
				}
			}
			return score;
		}

		public static int GetCardScore(Card card)
		{
			switch (card.CardValue)
			{
				case CardValue.Jolly:
					return 30;
				case CardValue.Two:
					return 20;
				case CardValue.Ace:
					return 15;
				case CardValue.Three:
				case CardValue.Four:
				case CardValue.Five:
				case CardValue.Six:
				case CardValue.Seven:
					return 5;
				case CardValue.Eight:
				case CardValue.Nine:
				case CardValue.Ten:
				case CardValue.Jack:
				case CardValue.Queen:
				case CardValue.King:
					return 10;
				default:
					return 0;
			}
		}
	}
}
