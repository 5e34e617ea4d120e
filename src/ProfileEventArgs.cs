using System;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Dati di un evento di profilo. Solo il delegato ProfileEventHandler lo nomina: nessun evento
	/// lo usa ancora, percio' non porta dati.
	/// </summary>
	public class ProfileEventArgs : EventArgs
	{
	}
}
