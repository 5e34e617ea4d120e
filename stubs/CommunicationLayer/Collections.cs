// Stand-in for the outside message transport (VelveMex.CommunicationLayer): the channel, session
// and user interfaces and their collections.
using System;
using System.Collections;
using System.Collections.Generic;

namespace VelveMex.CommunicationLayer
{
	public interface IUser
	{
		Guid UserId { get; }
		string Username { get; }
		string UserMetadata { get; }
		UserRole Role { get; }
		bool IsAdmin { get; }
		bool IsHiddenObserver { get; }
	}

	public interface IChannel
	{
		Guid ChannelId { get; }
		string ChannelName { get; }
		Guid UniqueId { get; }
	}

	public interface ISession
	{
		Guid SessionId { get; }
		string SessionName { get; }
		string SessionMetadata { get; }
		Guid UniqueId { get; }
	}

	public class SessionCollection : IEnumerable
	{
		readonly List<ISession> items = new List<ISession>();

		public void Add(ISession session) { items.Add(session); }
		public int Count { get { return items.Count; } }
		public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
	}

	public class UserCollection : IEnumerable
	{
		readonly List<IUser> items = new List<IUser>();

		public void Add(IUser user) { items.Add(user); }
		public int Count { get { return items.Count; } }
		public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
	}
}
