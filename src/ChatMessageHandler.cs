/*
 * Handler signature for chat messages on players, matches, channels and the container.
 */
namespace VelveMex.GameManagement
{
    public delegate void ChatMessageHandler(object sender, ChatMessageEventArgs e);
}
