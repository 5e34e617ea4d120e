/*
 * Collects the provider elements of gameConfiguration keyed by their name, so the string indexer
 * returns the provider with that name through BaseGet.
 */
using System.Configuration;

namespace VelveMex.GameManagement.Gateways
{
	/// <summary>
	/// I provider della sezione gameConfiguration, per nome.
	/// </summary>
	public class GameProviderCollection : ConfigurationElementCollection
	{
		public new Provider this[string name]
		{
			get { return (Provider)BaseGet(name); }
		}

		protected override ConfigurationElement CreateNewElement()
		{
			return new Provider();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((Provider)element).Name;
		}
	}
}
