using System.Collections.Specialized;
using System.Configuration;

namespace VelveMex.GameManagement.Gateways
{
	/// <summary>
	/// Un provider della sezione gameConfiguration: il nome e, in Attributes, connectionString e
	/// gameName. Gli attributi sono proprietà dichiarate, così restano anche quando la sezione
	/// viene letta attraverso la configurazione web.
	/// </summary>
	public class Provider : ConfigurationElement
	{
		private static ConfigurationPropertyCollection properties = new ConfigurationPropertyCollection();

		static Provider()
		{
			properties.Add(new ConfigurationProperty("name", typeof(string), null, ConfigurationPropertyOptions.IsRequired | ConfigurationPropertyOptions.IsKey));
			properties.Add(new ConfigurationProperty("connectionString", typeof(string), null));
			properties.Add(new ConfigurationProperty("gameName", typeof(string), null));
		}

		protected override ConfigurationPropertyCollection Properties
		{
			get { return properties; }
		}

		public string Name
		{
			get { return (string)base["name"]; }
		}

		public NameValueCollection Attributes
		{
			get
			{
				NameValueCollection attributes = new NameValueCollection();
				foreach (ConfigurationProperty property in properties)
				{
					attributes[property.Name] = (string)base[property];
				}
				return attributes;
			}
		}
	}
}
