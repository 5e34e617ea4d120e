/*
 * Logs in with the two command-line arguments as username and password, prints the rooms, then
 * runs one fixed sequence in the room named "Azzurra": join, create a table, read its details,
 * chat, remove the table, leave and disconnect. Event handlers on the room signal wait handles,
 * and the main thread blocks on them through Wait, with ten seconds per step. A missing answer
 * ends the program with a TimeoutException. Exit code 2 means wrong arguments, 1 a refused login
 * and 0 a full run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VelveMex.GameManagement;
using VelveMex.GameManagement.Client;
using VelveMex.GameManagement.Types;

namespace VelveMex.ClientExample
{
	/// <summary>
	/// Connects to a running GameServer as a registered user, joins the room Azzurra, creates a
	/// table, asks the server its details, chats in the room, prints what it gets and exits.
	/// Usage: ClientExample.exe username password
	/// </summary>
	public class Program
	{
		static int Main(string[] args)
		{
			// Wrong usage returns 2, so a caller can tell it apart from a refused login, which
			// returns 1.
			if (args.Length != 2)
			{
				Console.WriteLine("Usage: ClientExample.exe username password");
				return 2;
			}
			ClientMatchChannelContainer client = new ClientMatchChannelContainer();
			if (!client.Connect(args[0], args[1]))
			{
				Console.WriteLine("Login refused");
				return 1;
			}
			Console.WriteLine("Connected as {0}; rooms:", client.Username);
			foreach (IMatchChannel room in client.GetMatchChannels())
				Console.WriteLine("  {0}", room.MatchChannelName);

			// The handlers below are attached before JoinMatchChannel is called, so an answer that
			// arrives right after the call still finds them.
			ClientMatchChannel azzurra = (ClientMatchChannel)client.GetMatchChannelById(client.GetMatchChannelId("Azzurra"));
			ManualResetEvent joined = new ManualResetEvent(false);
			// created is an AutoResetEvent while the other two are ManualResetEvents: each
			// MatchCreated wakes exactly one Wait in the loop below and then resets, so the loop
			// can wait again if the new table is someone else's.
			AutoResetEvent created = new AutoResetEvent(false);
			ManualResetEvent chatted = new ManualResetEvent(false);
			// Joins by other players also raise this event; only the client's own UserId counts as
			// done.
			azzurra.PlayerJoinedChannel += (s, e) => { if (e.UserId == client.UserId) joined.Set(); };
			azzurra.MatchCreated += (s, e) => created.Set();
			azzurra.ChatMessageReceived += (s, e) => { Console.WriteLine("Chat from {0}: {1}", e.Username, e.Message); chatted.Set(); };

			azzurra.JoinMatchChannel(client.UserId, client.Username);
			Wait(joined, "joining the room");
			Console.WriteLine("Joined {0}; players there: {1}", azzurra.MatchChannelName, azzurra.MatchChannelPlayerCount);

			Guid tableId = azzurra.CreateMatch("Tavolo di " + client.Username, MatchType.TwoPlayer, MatchSetType.DueSet, true);
			// MatchCreated fires for any table made in the room, so the loop keeps waiting until
			// the table with our returned id is known locally; each pass can take up to ten
			// seconds.
			while (azzurra.GetMatchById(tableId) == null)
				Wait(created, "creating the table");
			azzurra.QueryMatchInfo(new List<Guid> { tableId });
			// The cast to ClientMatch is needed for MatchStatus, which ClientMatch declares and
			// BaseMatch does not.
			ClientMatch table = (ClientMatch)azzurra.GetMatchById(tableId);
			Console.WriteLine("Table \"{0}\": {1}, {2}, {3}, {4} players, {5} observers", table.MatchName, table.MatchType, table.MatchSetType, table.MatchStatus, table.NumberOfPlayers, table.NumberOfObservers);

			azzurra.SendChatMessage("Ciao da " + client.Username);
			// The chat handler sets chatted on any chat in the room, so a message from another
			// player also ends this wait.
			Wait(chatted, "the chat echo");

			// Teardown runs in the reverse order of setup: table, then room, then the whole
			// connection.
			azzurra.DestroyMatch(tableId);
			azzurra.LeaveMatchChannel(client.UserId);
			client.Destroy();
			Console.WriteLine("Disconnected");
			return 0;
		}

		static void Wait(WaitHandle handle, string what)
		{
			// WaitOne takes milliseconds, so 10000 is ten seconds; Main does not catch the
			// exception, so a timeout ends the process.
			if (!handle.WaitOne(10000))
				throw new TimeoutException("No answer from the server while " + what);
		}
	}
}
