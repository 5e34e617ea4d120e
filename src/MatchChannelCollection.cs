using System;
using System.Collections;
using System.Collections.Generic;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Raccolta delle stanze (canali) di un contenitore; l'enumerazione scorre una copia.
	/// </summary>
	public class MatchChannelCollection : IEnumerable<IMatchChannel>
	{
		private List<IMatchChannel> matchChannels;

		public MatchChannelCollection()
		{
			this.matchChannels = new List<IMatchChannel>();
		}

		public void AddMatchChannel(IMatchChannel matchChannel)
		{
			lock (this.matchChannels)
			{
				this.matchChannels.Add(matchChannel);
			}
		}

		public void RemoveMatchChannel(IMatchChannel matchChannel)
		{
			lock (this.matchChannels)
			{
				this.matchChannels.Remove(matchChannel);
			}
		}

		/// <summary>
		/// Restituisce null se il canale non e' nella raccolta.
		/// </summary>
		public IMatchChannel GetMatchChannelById(Guid channelId)
		{
			lock (this.matchChannels)
			{
				return this.matchChannels.Find(delegate(IMatchChannel c) { return c.MatchChannelId == channelId; });
			}
		}

		/// <summary>
		/// Restituisce Guid.Empty se nessun canale ha quel nome.
		/// </summary>
		public Guid GetMatchChannelId(string matchChannelName)
		{
			lock (this.matchChannels)
			{
				IMatchChannel channel = this.matchChannels.Find(delegate(IMatchChannel c) { return c.MatchChannelName == matchChannelName; });
				return channel != null ? channel.MatchChannelId : Guid.Empty;
			}
		}

		public void ClearMatchChannels()
		{
			lock (this.matchChannels)
			{
				this.matchChannels.Clear();
			}
		}

		public IEnumerator<IMatchChannel> GetEnumerator()
		{
			IMatchChannel[] copy;
			lock (this.matchChannels)
			{
				copy = this.matchChannels.ToArray();
			}
			return ((IEnumerable<IMatchChannel>)copy).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
