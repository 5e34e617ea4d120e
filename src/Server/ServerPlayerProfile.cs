using System;
using System.Web.Profile;

using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement.Server
{
	/// <summary>
	/// Profilo di un giocatore lato server. Ogni proprieta' e' una proprieta' del profilo ASP.NET:
	/// il valore viene dal profile provider configurato (ProfileBase.Create, tramite ProfileCommon)
	/// e si legge e scrive con this["Nome"]. Il provider consegna i valori del tipo della
	/// proprieta' (o come stringhe); un valore che non ha resta al default del tipo.
	/// UserId, Username, ProviderUserKey e le statistiche sono poi impostati da ServerPlayer.
	/// </summary>
	public class ServerPlayerProfile : ProfileBase, IPlayerProfile
	{
		#region IPlayerProfile
		public Guid UserId
		{
			get { return (Guid)this["UserId"]; }
			set { this["UserId"] = value; }
		}

		public int ProviderUserKey
		{
			get { return (int)this["ProviderUserKey"]; }
			set { this["ProviderUserKey"] = value; }
		}

		public string Username
		{
			get { return (string)this["Username"]; }
			set { this["Username"] = value; }
		}

		public int Score
		{
			get { return (int)this["Score"]; }
			set { this["Score"] = value; }
		}

		public Gender Gender
		{
			get { return (Gender)this["Gender"]; }
			set { this["Gender"] = value; }
		}

		public string AvatarUrl
		{
			get { return (string)this["AvatarUrl"]; }
			set { this["AvatarUrl"] = value; }
		}
		#endregion

		#region Stato dell'account e statistiche
		/// <summary>
		/// Solo un account Approved puo' entrare (vedi ServerMatchChannelContainer).
		/// </summary>
		public UserAccountStatus UserAccountStatus
		{
			get { return (UserAccountStatus)this["UserAccountStatus"]; }
			set { this["UserAccountStatus"] = value; }
		}

		public int MatchPlayedCount
		{
			get { return (int)this["MatchPlayedCount"]; }
			set { this["MatchPlayedCount"] = value; }
		}

		public int WonMatchCount
		{
			get { return (int)this["WonMatchCount"]; }
			set { this["WonMatchCount"] = value; }
		}

		public int LostMatchCount
		{
			get { return (int)this["LostMatchCount"]; }
			set { this["LostMatchCount"] = value; }
		}

		public int AbandonCount
		{
			get { return (int)this["AbandonCount"]; }
			set { this["AbandonCount"] = value; }
		}

		public int TecnichalAbandonCount
		{
			get { return (int)this["TecnichalAbandonCount"]; }
			set { this["TecnichalAbandonCount"] = value; }
		}

		public float FidelityIndex
		{
			get { return (float)this["FidelityIndex"]; }
			set { this["FidelityIndex"] = value; }
		}

		public float SuspensionMatchIndex
		{
			get { return (float)this["SuspensionMatchIndex"]; }
			set { this["SuspensionMatchIndex"] = value; }
		}
		#endregion
	}
}
