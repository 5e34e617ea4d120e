/*
 * Handler signature for player events: joins, leaves, status, seats and connections.
 */
namespace VelveMex.GameManagement
{
    public delegate void PlayerEventHandler(object sender, PlayerEventArgs e);
}
