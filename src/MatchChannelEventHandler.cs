/*
 * Handler signature for channel creation and destruction in IMatchChannelContainer.
 */
namespace VelveMex.GameManagement
{
    public delegate void MatchChannelEventHandler(object sender, MatchChannelEventArgs e);
}
