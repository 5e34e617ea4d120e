// Stand-in for the outside message transport (VelveMex.CommunicationLayer): the wire of the
// stand-in. One line per frame: fields separated by '|', each field escaped ('\\', '\|', '\n',
// '\r'), so bodies with any characters survive. One reader thread per connection.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VelveMex.CommunicationLayer
{
	/// <summary>appSettings "transportAddress" (default 127.0.0.1) and "transportPort" (default 9100).</summary>
	internal static class TransportSettings
	{
		public const int ReplyTimeout = 30000;

		public static IPAddress Address
		{
			get
			{
				string value = ConfigurationManager.AppSettings["transportAddress"];
				return String.IsNullOrEmpty(value) ? IPAddress.Loopback : IPAddress.Parse(value);
			}
		}

		public static int Port
		{
			get
			{
				string value = ConfigurationManager.AppSettings["transportPort"];
				return String.IsNullOrEmpty(value) ? 9100 : Int32.Parse(value);
			}
		}
	}

	internal static class Wire
	{
		public static string Encode(string[] fields)
		{
			StringBuilder line = new StringBuilder();
			for (int i = 0; i < fields.Length; i++)
			{
				if (i > 0)
					line.Append('|');
				foreach (char c in fields[i] ?? "")
				{
					switch (c)
					{
						case '\\': line.Append("\\\\"); break;
						case '|': line.Append("\\|"); break;
						case '\n': line.Append("\\n"); break;
						case '\r': line.Append("\\r"); break;
						default: line.Append(c); break;
					}
				}
			}
			return line.ToString();
		}

		public static string[] Decode(string line)
		{
			List<string> fields = new List<string>();
			StringBuilder field = new StringBuilder();
			for (int i = 0; i < line.Length; i++)
			{
				char c = line[i];
				if (c == '|')
				{
					fields.Add(field.ToString());
					field.Length = 0;
				}
				else if (c == '\\' && i + 1 < line.Length)
				{
					char next = line[++i];
					field.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
				}
				else
					field.Append(c);
			}
			fields.Add(field.ToString());
			return fields.ToArray();
		}

		/// <summary>Frame "M" of a message; an empty ContainerId is sent as defaultContainerId.</summary>
		public static string[] FromMessage(IMessage m, Guid defaultContainerId)
		{
			Guid containerId = m.ContainerId == Guid.Empty ? defaultContainerId : m.ContainerId;
			return new string[] { "M", ((int)m.MessageType).ToString(), m.Code.ToString(), m.MessageId.ToString("N"),
				m.CorrelationId.ToString("N"), m.SenderId.ToString("N"), m.DestinationId.ToString("N"),
				containerId.ToString("N"), m.Body };
		}

		public static Message ToMessage(string[] f)
		{
			Message m = new Message(new Guid(f[3]), (MessageTypes)Int32.Parse(f[1]), Int32.Parse(f[2]));
			m.CorrelationId = new Guid(f[4]);
			m.SenderId = new Guid(f[5]);
			m.DestinationId = new Guid(f[6]);
			m.ContainerId = new Guid(f[7]);
			m.Body = f[8];
			return m;
		}

		public static string Id(Guid id) { return id.ToString("N"); }

		public static Guid Id(string text)
		{
			Guid id;
			return Guid.TryParse(text, out id) ? id : Guid.Empty;
		}

		public static void Raise(IMessage m, object sender, MessageEventHandler command, MessageEventHandler document,
			MessageEventHandler evt, MessageEventHandler error)
		{
			MessageEventHandler handler = m.MessageType == MessageTypes.Command ? command
				: m.MessageType == MessageTypes.Document ? document
				: m.MessageType == MessageTypes.Event ? evt : error;
			if (handler != null)
				handler(sender, new MessageEventArgs(m));
		}
	}

	/// <summary>One TCP connection: a reader thread hands each frame to onFrame; Send writes one line.</summary>
	internal class Connection
	{
		readonly TcpClient client;
		readonly StreamReader reader;
		readonly StreamWriter writer;
		readonly object writeLock = new object();
		readonly Action<Connection, string[]> onFrame;
		readonly Action<Connection> onClosed;
		Thread thread;
		int closed;

		public Connection(TcpClient client, Action<Connection, string[]> onFrame, Action<Connection> onClosed)
		{
			this.client = client;
			this.onFrame = onFrame;
			this.onClosed = onClosed;
			client.NoDelay = true;
			NetworkStream stream = client.GetStream();
			reader = new StreamReader(stream, new UTF8Encoding(false));
			writer = new StreamWriter(stream, new UTF8Encoding(false));
		}

		/// <summary>The user (server side) this connection belongs to.</summary>
		public object Owner { get; set; }

		public bool IsReaderThread { get { return Thread.CurrentThread == thread; } }

		public void Start()
		{
			thread = new Thread(ReadLoop);
			thread.IsBackground = true;
			thread.Name = "transport reader";
			thread.Start();
		}

		public void Send(params string[] fields)
		{
			string line = Wire.Encode(fields);
			lock (writeLock)
			{
				try
				{
					writer.Write(line);
					writer.Write('\n');
					writer.Flush();
				}
				catch (Exception)
				{
					Close();
				}
			}
		}

		public void Close()
		{
			try { client.Close(); } catch (Exception) { }
		}

		void ReadLoop()
		{
			try
			{
				string line;
				while ((line = reader.ReadLine()) != null)
					onFrame(this, Wire.Decode(line));
			}
			catch (Exception)
			{
			}
			finally
			{
				Close();
				if (Interlocked.Exchange(ref closed, 1) == 0)
					onClosed(this);
			}
		}
	}

	/// <summary>
	/// Replies handed from a reader thread to callers waiting for them. A reply nobody waits for yet
	/// is kept for a minute, so a caller that asks a moment after it arrived still gets it.
	/// </summary>
	internal class ReplyBox
	{
		readonly Dictionary<Guid, KeyValuePair<DateTime, object>> ready = new Dictionary<Guid, KeyValuePair<DateTime, object>>();
		readonly HashSet<Guid> waiting = new HashSet<Guid>();

		/// <summary>Stores a reply; true if a caller is already waiting for it.</summary>
		public bool Put(Guid id, object reply)
		{
			lock (this)
			{
				List<Guid> old = new List<Guid>();
				foreach (KeyValuePair<Guid, KeyValuePair<DateTime, object>> entry in ready)
					if (entry.Value.Key < DateTime.UtcNow.AddMinutes(-1))
						old.Add(entry.Key);
				foreach (Guid key in old)
					ready.Remove(key);

				ready[id] = new KeyValuePair<DateTime, object>(DateTime.UtcNow, reply);
				Monitor.PulseAll(this);
				return waiting.Contains(id);
			}
		}

		/// <summary>Waits up to timeout milliseconds for the reply; null if none came.</summary>
		public object Take(Guid id, int timeout)
		{
			DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
			lock (this)
			{
				waiting.Add(id);
				try
				{
					KeyValuePair<DateTime, object> reply;
					while (!ready.TryGetValue(id, out reply))
					{
						TimeSpan left = deadline - DateTime.UtcNow;
						if (left <= TimeSpan.Zero)
							return null;
						Monitor.Wait(this, left);
					}
					ready.Remove(id);
					return reply.Value;
				}
				finally
				{
					waiting.Remove(id);
				}
			}
		}
	}
}
