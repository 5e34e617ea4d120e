using System;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Dati di un evento su un messaggio del protocollo di gioco. Solo il delegato
	/// GameMessageEventHandler lo nomina: nessun evento lo usa ancora, percio' non porta dati.
	/// </summary>
	public class GameMessageEventArgs : EventArgs
	{
	}
}
