/*
 * Gender held in IPlayerProfile, where NotSet, value 0, is the default.
 */
namespace VelveMex.GameManagement.Types
{
	public enum Gender
	{
		NotSet = 0,
		Male,
		Female
	}
}
