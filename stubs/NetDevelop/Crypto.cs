// Stand-in for the outside NetDevelop.Crypto. The real decryption of licensed serials is not
// available here: Decrypt decrypts nothing and returns an empty string, so no serial ever passes
// as a licensed one.
namespace NetDevelop
{
	public static class Crypto
	{
		public static string Decrypt(string text)
		{
			return "";
		}
	}
}
