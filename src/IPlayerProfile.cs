using System;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Player profile lontiene le informazioni del player
    /// applicazione GameNet per cui non posso usare l'oggetto utente di Membership della
    /// piattaforma Torneo perciò ho definito quest'interfaccia per rendere agnotistico
    /// il profilo player.     
	/// </summary>
	public interface IPlayerProfile
	{
		/// <summary>
		/// Carries both a Guid user id and the integer membership key, the same integer key the
		/// payment gateway stores.
		/// </summary>
		Guid UserId { get; set; }
        int ProviderUserKey { get; set;}
		string Username { get; set; }
		int	Score { get; set; }
		Gender Gender { get; set; }
        string AvatarUrl { get; set; }
	}
}
