using System;
using System.Collections;
using System.Collections.Generic;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Raccolta dei match (tavoli) di un canale. I timer dei tornei la leggono da un altro thread,
	/// percio' ogni accesso e' sotto lock e l'enumerazione scorre una copia.
	/// </summary>
	public class MatchCollection : IEnumerable<IMatch>
	{
		private List<IMatch> matches;

		public int Count
		{
			get { lock (this.matches) { return this.matches.Count; } }
		}

		public MatchCollection()
		{
			this.matches = new List<IMatch>();
		}

		public void AddMatch(IMatch match)
		{
			lock (this.matches)
			{
				this.matches.Add(match);
			}
		}

		public void RemoveMatch(Guid matchId)
		{
			lock (this.matches)
			{
				this.matches.RemoveAll(delegate(IMatch m) { return m.MatchId == matchId; });
			}
		}

		public bool ContainsMatch(Guid matchId)
		{
			return this.GetMatchById(matchId) != null;
		}

		/// <summary>
		/// Restituisce null se il match non e' nella raccolta.
		/// </summary>
		public IMatch GetMatchById(Guid matchId)
		{
			lock (this.matches)
			{
				return this.matches.Find(delegate(IMatch m) { return m.MatchId == matchId; });
			}
		}

		/// <summary>
		/// Restituisce Guid.Empty se nessun match ha quel nome.
		/// </summary>
		public Guid GetMatchId(string matchName)
		{
			lock (this.matches)
			{
				IMatch match = this.matches.Find(delegate(IMatch m) { return m.MatchName == matchName; });
				return match != null ? match.MatchId : Guid.Empty;
			}
		}

		public void ClearMatches()
		{
			lock (this.matches)
			{
				this.matches.Clear();
			}
		}

		/// <summary>
		/// Copia dei match presenti al momento della chiamata.
		/// </summary>
		public IMatch[] GetMatches()
		{
			lock (this.matches)
			{
				return this.matches.ToArray();
			}
		}

		public IEnumerator<IMatch> GetEnumerator()
		{
			return ((IEnumerable<IMatch>)this.GetMatches()).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
