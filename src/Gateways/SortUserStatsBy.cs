/*
 * Sort keys for user stats: Score 0, FidelityIndex 1, MatchPlayedCount 4.
 */
namespace VelveMex.GameManagement.Gateways
{
    public enum SortUserStatsBy
    {
        Score,
        FidelityIndex,
        MatchPlayedCount = 4        
    }
}
