using System;
using System.Globalization;
using System.Threading;
using VelveMex.GameManagement.Server;

namespace VelveMex.GameServer
{
	/// <summary>
	/// The start of the game server: the lobby rooms and the "Torneo" room, listening until a
	/// line "quit" or the end of input.
	/// </summary>
	public class Program
	{
		static void Main(string[] args)
		{
			ServerMatchChannelContainer container = Start();
			Console.WriteLine("GameServer started");

			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
			}
			container.Destroy();
			Console.WriteLine("GameServer stopped");
		}

		/// <summary>
		/// Sets the culture, makes ProfileCommon resolvable, then opens the rooms and listens.
		/// </summary>
		public static ServerMatchChannelContainer Start()
		{
			CultureInfo culture = new CultureInfo("it-IT");
			CultureInfo.DefaultThreadCurrentCulture = culture;
			Thread.CurrentThread.CurrentCulture = culture;
			log4net.Config.XmlConfigurator.Configure();
			ProfileCommon.Register();

			ServerMatchChannelContainer container = new ServerMatchChannelContainer();
			container.Initialize();
			container.CreateDefaultChannels();
			container.CreateMatchChannel("Torneo");
			return container;
		}
	}
}
