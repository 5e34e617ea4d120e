using System.Configuration;

namespace VelveMex.GameManagement.Gateways
{
	/// <summary>
	/// Sezione "gameConfiguration" del file di configurazione:
	/// &lt;gameConfiguration defaultProvider="..."&gt;&lt;providers&gt;&lt;add name="..." connectionString="..." gameName="..." /&gt;&lt;/providers&gt;&lt;/gameConfiguration&gt;
	/// </summary>
	public class GameConfiguration : ConfigurationSection
	{
		private static readonly string SectionName = "gameConfiguration";

		/// <summary>
		/// Restituisce la sezione, null se non è configurata.
		/// </summary>
		public static GameConfiguration GetConfig()
		{
			return (GameConfiguration)ConfigurationManager.GetSection(SectionName);
		}

		[ConfigurationProperty("defaultProvider")]
		public string DefaultProvider
		{
			get { return (string)base["defaultProvider"]; }
		}

		[ConfigurationProperty("providers")]
		public GameProviderCollection Providers
		{
			get { return (GameProviderCollection)base["providers"]; }
		}
	}
}
