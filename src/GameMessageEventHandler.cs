/*
 * Handler signature for events that deliver GameMessageEventArgs to their subscribers.
 */
namespace VelveMex.GameManagement
{
    public delegate void GameMessageEventHandler(object sender, GameMessageEventArgs e);
}
