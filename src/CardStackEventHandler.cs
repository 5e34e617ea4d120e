/*
 * Handler signature for stack events: cut, shuffle, distribution and CardTakenFromStack.
 */
namespace VelveMex.GameManagement {
    public delegate void CardStackEventHandler(object sender, CardStackEventArgs e);
}
