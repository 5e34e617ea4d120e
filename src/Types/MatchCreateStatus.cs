/*
 * Result of creating a match, including AlreadyExists and Suspended for a suspended tournament.
 */
namespace VelveMex.GameManagement.Types
{
    public enum MatchCreateStatus
    {
        Created = 0,
        ProviderError,
        Success,
        AlreadyExists,
        Suspended // torneo sospeso
    }
}
