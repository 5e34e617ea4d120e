using System;
using System.Reflection;

using VelveMex.GameManagement.Server;

/// <summary>
/// Il tipo che ASP.NET genera da &lt;profile inherits=...&gt;. Fuori da un sito web Mono lo cerca
/// per nome ("ProfileCommon") e, se non lo trova, ProfileBase.Create restituisce il proprio
/// DefaultProfile; con questa classe resa risolvibile restituisce un ServerPlayerProfile letto
/// dal provider configurato.
/// </summary>
public class ProfileCommon : ServerPlayerProfile
{
	private static bool registered = false;

	/// <summary>
	/// Rende risolvibile il nome "ProfileCommon" (gestore di AppDomain.TypeResolve che risponde
	/// con questo assembly). Va chiamata una volta, all'avvio, prima di ProfileBase.Create.
	/// </summary>
	public static void Register()
	{
		lock (typeof(ProfileCommon))
		{
			if (registered)
				return;
			AppDomain.CurrentDomain.TypeResolve += new ResolveEventHandler(ResolveProfileCommon);
			registered = true;
		}
	}

	private static Assembly ResolveProfileCommon(object sender, ResolveEventArgs args)
	{
		if (args.Name == "ProfileCommon")
			return typeof(ProfileCommon).Assembly;
		return null;
	}
}
