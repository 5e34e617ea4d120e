/*
 * Holds one match's summary and converts it to and from a text element. The md element carries id,
 * name, date, type, set type and player position as attributes, followed by one pl element per
 * player. Deserialize parses with regular expressions, so the text must keep the exact attribute
 * order and quoting that Serialize writes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace VelveMex.GameManagement.Types
{
	#region MatchDetails struct
	public struct MatchDetails
	{
		public int ID;
		public string Name;
		public MatchType Type;
		public MatchSetType SetType;
		public DateTime Date;
		public OnTablePosition PlayerPosition;
		public string[] PlayerNames;

		/// <summary>
		/// Every md attribute, including Name, needs one or more characters and no double quote,
		/// while player names may be empty; otherwise Deserialize finds no match.
		/// </summary>
		public static Regex RegularExpression = new Regex( @"<md id=""(?<id>[^""]+)"" nm=""(?<name>[^""]+)"" dt=""(?<date>[^""]+)"" tp=""(?<type>[^""]+)"" st=""(?<setType>[^""]+)"" pp=""(?<playerPosition>[^""]+)"">(?<players>(<pl po=""[^""]+"" nm=""[^""]*"" />)*)</md>", 
		  RegexOptions.Compiled | RegexOptions.IgnoreCase );
		#region Serialize
		public string Serialize()
		{
			StringBuilder builder = new StringBuilder();
			// The date is written day-first, whatever the culture; Deserialize reads it back in
			// the same fixed form.
			builder.AppendFormat( @"<md id=""{0}"" nm=""{1}"" dt=""{2}"" tp=""{3}"" st=""{4}"" pp=""{5}"">",
				this.ID, this.Name, this.Date.ToString( "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture ),
				(int)this.Type, (int)this.SetType,
				(int)this.PlayerPosition );
			// Positions are written 1-based from the array index, so PlayerNames[0] becomes
			// po="1". PlayerNames must not be null.
			for( int i = 0; i < this.PlayerNames.Length; i++ )
			{
				builder.AppendFormat( @"<pl po=""{0}"" nm=""{1}"" />", i + 1, this.PlayerNames[i] );
			}
			builder.Append( "</md>" );
			return builder.ToString();
		}
		#endregion

		#region Deserialize
		public void Deserialize( string modelData )
		{
			Regex regPlayers = new Regex( @"<pl po=""(?<position>[^""]+)"" nm=""(?<playerName>[^""]*)"" />",
				RegexOptions.Compiled | RegexOptions.IgnoreCase );

			Match match = MatchDetails.RegularExpression.Match( modelData );
			// When the text does not match, no field is changed.
			if( match.Success )
			{
				this.ID = Convert.ToInt32( match.Groups[ "id" ].Value );
				this.Name = match.Groups[ "name" ].Value;
				this.Date = DateTime.ParseExact( match.Groups[ "date" ].Value, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture );
				this.Type = (MatchType)Convert.ToInt32( match.Groups[ "type" ].Value );
				this.SetType = (MatchSetType)Convert.ToInt32( match.Groups[ "setType" ].Value );
				this.PlayerPosition = (OnTablePosition)Convert.ToInt32( match.Groups[ "playerPosition" ].Value );

				System.Text.RegularExpressions.MatchCollection plMatches = regPlayers.Matches( modelData );
				// The array length is the integer value of Type, and each pl element's position
				// minus one is its index. With length 4, po="2" fills index 1, and a position
				// above 4 or below 1 throws.
				this.PlayerNames = new string[(int)this.Type];
				int pos;
				foreach( Match plMatch in plMatches )
				{
					pos = Convert.ToInt32( plMatch.Groups[ "position" ].Value );
					this.PlayerNames[pos - 1] = plMatch.Groups[ "playerName" ].Value;
				}
			}
		}
		#endregion
	}
	#endregion
}
