/*
 * Handler signature for CardSetEventArgs events raised by IMatch and IPlayer.
 */
namespace VelveMex.GameManagement
{
    public delegate void CardSetEventHandler(object sender, CardSetEventArgs e);
}
