/*
 * Result of a games create request, where Created is 0, the default value.
 */
namespace VelveMex.GameManagement.Types
{
	public enum GamesCreateStatus
	{
		Created = 0,
		ProviderError,
		Success
	}
}
