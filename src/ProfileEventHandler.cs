/*
 * Handler signature for events that deliver ProfileEventArgs to their subscribers.
 */
namespace VelveMex.GameManagement
{
    public delegate void ProfileEventHandler(object sender, ProfileEventArgs e);
}
