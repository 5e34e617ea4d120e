/*
 * Copies a StringCollection into a new string array of the same length and order.
 */
using System.Collections.Specialized;

namespace VelveMex.GameManagement.Gateways
{
	public class Utility
	{
		public static string[] ConvertToStringArray(StringCollection collection)
		{
			string[] values = new string[collection.Count];
			collection.CopyTo(values, 0);
			return values;
		}
	}
}
