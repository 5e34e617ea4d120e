/*
 * Event data naming a player by id and username, with an optional card stack. Each value is fixed
 * by a constructor and read through get-only properties.
 */
using System;
using System.Runtime.CompilerServices;

using BurracowebTorneoObjects;
using VelveMex.Debug;
using VelveMex.CommunicationLayer;
using VelveMex.GameManagement.Types;
using VelveMex.GameManagement.RuleEngine;
using VelveMex.GameManagement;
using emacoo;

namespace VelveMex.GameManagement
{
  public class CardStackEventArgs : EventArgs
  {
    private CardStack cardStack;
    private Guid playerId;
    private string username;

    public Guid PlayerId
    {
      get { return playerId; }
    }

    public string Username
    {
      get { return username; }
    }

    public CardStack CardStack
    {
      get { return cardStack; }
    }

    /// <summary>
    /// With no arguments the id is Guid.Empty, the username is empty and CardStack is null.
    /// </summary>
    public CardStackEventArgs()
    {
      this.playerId = Guid.Empty;
      this.username = string.Empty;
      this.cardStack = null;
    }

    /// <summary>
    /// Leaves CardStack null, so handlers must check it before use.
    /// </summary>
    public CardStackEventArgs(Guid playerId, string username)
    {
      this.playerId = playerId;
      this.username = username;
      this.cardStack = null;
    }

    public CardStackEventArgs(Guid playerId, string username, CardStack cardStack)
    {
      this.playerId = playerId;
      this.username = username;
      this.cardStack = cardStack;
    }
  }
}
