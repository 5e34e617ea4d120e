/*
 * Handler signature for events that deliver PollEventArgs to their subscribers.
 */
namespace VelveMex.GameManagement
{
    public delegate void PollEventHandler(object sender, PollEventArgs e);
}
