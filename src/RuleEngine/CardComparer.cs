/*
 * Orders cards by value alone using the int difference; for example, 3 against 7 gives -4 and puts
 * x first.
 */
using System.Collections;

using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement.RuleEngine
{
  class CardComparer : IComparer
  {
    int System.Collections.IComparer.Compare(object x, object y)
    {
      Card cx = (Card)x;
      Card cy = (Card)y;
      return (int)cx.CardValue - (int)cy.CardValue;
    }
  }
}
