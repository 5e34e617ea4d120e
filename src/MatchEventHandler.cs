/*
 * Handler signature for match lifecycle events on matches and match channels.
 */
namespace VelveMex.GameManagement
{
    public delegate void MatchEventHandler(object sender, MatchEventArgs e);
}
