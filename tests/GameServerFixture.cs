using System;
using System.Threading;
using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Client;
using VelveMex.GameManagement.Server;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	/// <summary>
	/// One game server per test run, started as GameServer starts it; its clients connect over
	/// the transport on 127.0.0.1 (port from the tests' App.config).
	/// </summary>
	public class GameServerFixture : IDisposable
	{
		public ServerMatchChannelContainer Container { get; private set; }

		public GameServerFixture()
		{
			Db.ConnectionString.ToString();
			Container = VelveMex.GameServer.Program.Start();
		}

		public void Dispose()
		{
			Container.Destroy();
		}

		/// <summary>
		/// A new registered, approved user connected as a client.
		/// </summary>
		public ClientChannelContainer ConnectNewUser(string prefix, out string username)
		{
			username = Db.NewName(prefix);
			Db.AddUser(username);
			ClientChannelContainer client = new ClientChannelContainer();
			Assert.True(client.Connect(username, "pw"));
			return client;
		}

		/// <summary>
		/// Waits until the condition holds (the server works on its own thread).
		/// </summary>
		public static void WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 100 && !condition(); i++)
			{
				Thread.Sleep(50);
			}
			Assert.True(condition());
		}
	}

	[CollectionDefinition("GameServer")]
	public class GameServerCollection : ICollectionFixture<GameServerFixture>
	{
	}
}

namespace VelveMex.GameManagement.Tests
{
	/// <summary>
	/// Every message a client receives, in order of arrival.
	/// </summary>
	public class Inbox
	{
		private readonly System.Collections.Generic.List<IMessage> messages = new System.Collections.Generic.List<IMessage>();

		public Inbox(ClientChannelContainer client)
		{
			client.CommandMessageReceived += (s, e) => Add(e.Message);
			client.DocumentMessageReceived += (s, e) => Add(e.Message);
			client.EventMessageReceived += (s, e) => Add(e.Message);
		}

		/// <summary>
		/// Also keeps what the client raises on a table (session) it joined.
		/// </summary>
		public void Watch(ClientSession session)
		{
			session.CommandMessageReceived += (s, e) => Add(e.Message);
			session.DocumentMessageReceived += (s, e) => Add(e.Message);
			session.EventMessageReceived += (s, e) => Add(e.Message);
		}

		/// <summary>
		/// Every message received so far that satisfies the condition, in order.
		/// </summary>
		public System.Collections.Generic.List<IMessage> All(Func<IMessage, bool> condition)
		{
			lock (messages)
			{
				return messages.FindAll(m => condition(m));
			}
		}

		public void Add(IMessage message)
		{
			lock (messages)
			{
				messages.Add(message);
			}
		}

		/// <summary>
		/// The first message received that satisfies the condition; fails after a few seconds.
		/// </summary>
		public IMessage WaitFor(Func<IMessage, bool> condition)
		{
			IMessage found = null;
			GameServerFixture.WaitFor(() =>
			{
				lock (messages)
				{
					found = messages.Find(m => condition(m));
				}
				return found != null;
			});
			return found;
		}

		public IMessage WaitFor(int code)
		{
			return WaitFor(m => m.Code == code);
		}
	}
}
