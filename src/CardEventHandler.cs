/*
 * Handler signature for card events such as IMatch.CardDiscarded and
 * IPlayer.CardReceivedFromStack.
 */
namespace VelveMex.GameManagement
{
    public delegate void CardEventHandler(object sender, CardEventArgs e);
}
