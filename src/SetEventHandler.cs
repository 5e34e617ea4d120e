/*
 * Handler signature for set start and completion events raised by IMatch.
 */
namespace VelveMex.GameManagement
{
    public delegate void SetEventHandler(object sender, SetEventArgs e);
}
