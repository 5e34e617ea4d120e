using System;
using System.Text.RegularExpressions;

namespace VelveMex.GameManagement.Types
{
	/// <summary>
	/// The scores of one side (Nord-Sud or Est-Ovest): the current set's parts and the grand
	/// total over the sets played. Closing gives 100 points, a pozzetto not taken costs 100 and
	/// the cards left in hand are subtracted.
	/// </summary>
	public class ScoreTable
	{
		public const int CLOSURE_BONUS = 100;
		public const int POZZETTO_PENALTY = -100;

		private int cardsOnTableScore;
		private int cardsInHandScore;
		private int closureBonus;
		private int pozzettoPenalty;
		private int grandTotal;
		private int victorPoint;

		public int CardsOnTableScore
		{
			get { return cardsOnTableScore; }
			set { cardsOnTableScore = value; }
		}

		public int CardsInHandScore
		{
			get { return cardsInHandScore; }
			set { cardsInHandScore = value; }
		}

		public int ClosureBonus
		{
			get { return closureBonus; }
		}

		public int PozzettoPenalty
		{
			get { return pozzettoPenalty; }
		}

		/// <summary>
		/// The current set's score.
		/// </summary>
		public int Total
		{
			get { return cardsOnTableScore + closureBonus + pozzettoPenalty - cardsInHandScore; }
		}

		public int GrandTotal
		{
			get { return grandTotal; }
		}

		public int VictorPoint
		{
			get { return victorPoint; }
			set { victorPoint = value; }
		}

		public void SetClosureBonus()
		{
			closureBonus = CLOSURE_BONUS;
		}

		public void SetPozzettoPenalty()
		{
			pozzettoPenalty = POZZETTO_PENALTY;
		}

		/// <summary>
		/// Adds the current set's score to the grand total.
		/// </summary>
		public void UpdateGrandTotal()
		{
			grandTotal += Total;
		}

		/// <summary>
		/// Clears the current set's parts; the grand total stays.
		/// </summary>
		public void Reset()
		{
			cardsOnTableScore = 0;
			cardsInHandScore = 0;
			closureBonus = 0;
			pozzettoPenalty = 0;
		}

		public void ResetGrandTotal()
		{
			grandTotal = 0;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}

		public string Serialize()
		{
			return string.Format(@"<st ot=""{0}"" ih=""{1}"" cb=""{2}"" pp=""{3}"" gt=""{4}"" vp=""{5}"" />",
				cardsOnTableScore, cardsInHandScore, closureBonus, pozzettoPenalty, grandTotal, victorPoint);
		}

		public void Deserialize(string modelData)
		{
			Match m = reScoreTable.Match(modelData);
			if (m.Success)
			{
				cardsOnTableScore = Convert.ToInt32(m.Groups["ot"].Value);
				cardsInHandScore = Convert.ToInt32(m.Groups["ih"].Value);
				closureBonus = Convert.ToInt32(m.Groups["cb"].Value);
				pozzettoPenalty = Convert.ToInt32(m.Groups["pp"].Value);
				grandTotal = Convert.ToInt32(m.Groups["gt"].Value);
				victorPoint = Convert.ToInt32(m.Groups["vp"].Value);
			}
		}

		private static Regex reScoreTable = new Regex(@"<st ot=""(?<ot>-?\d+)"" ih=""(?<ih>-?\d+)"" cb=""(?<cb>-?\d+)"" pp=""(?<pp>-?\d+)"" gt=""(?<gt>-?\d+)"" vp=""(?<vp>-?\d+)"" />", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	}
}
