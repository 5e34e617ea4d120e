using System.Collections.Specialized;
using System.Configuration;

namespace VelveMex.GameManagement.Gateways
{
	/// <summary>
	/// Un provider della sezione gameConfiguration: il nome e gli altri attributi
	/// (connectionString, gameName) in Attributes.
	/// </summary>
	public class Provider : ConfigurationElement
	{
		private NameValueCollection attributes = new NameValueCollection();

		[ConfigurationProperty("name", IsRequired = true, IsKey = true)]
		public string Name
		{
			get { return (string)base["name"]; }
		}

		public NameValueCollection Attributes
		{
			get { return attributes; }
		}

		protected override bool OnDeserializeUnrecognizedAttribute(string name, string value)
		{
			attributes[name] = value;
			return true;
		}
	}
}
