/*
 * Read-only event data naming a match channel by its id and name.
 */
using System;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Summary description for MatchChannelEventArgs.
	/// </summary>
	public class MatchChannelEventArgs : EventArgs
	{
		#region Private variables
		private Guid channelId;
		private string channelName;
		#endregion

		#region Public properties
		public Guid ChannelId
		{
			get { return this.channelId; }
		}

		public string ChannelName
		{
			get { return this.channelName; }
		}
		#endregion

		#region	Constructors
		/// <summary>
		/// The default form uses Guid.Empty and an empty name.
		/// </summary>
		public MatchChannelEventArgs()
		{
			this.channelId = Guid.Empty;
			this.channelName = String.Empty;
		}

		/// <summary>
		/// channel must not be null. Both values are copied from it at construction and are not
		/// refreshed later.
		/// </summary>
		public MatchChannelEventArgs(IMatchChannel channel)
		{
			this.channelId = channel.MatchChannelId;
			this.channelName = channel.MatchChannelName;
		}

		public MatchChannelEventArgs(Guid channelId, string channelName)
		{
			this.channelId = channelId;
			this.channelName = channelName;
		}
		#endregion
	}
}
