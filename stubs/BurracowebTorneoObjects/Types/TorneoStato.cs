// Stand-in for the tournament platform's tournament states (BurracowebTorneoObjects.Types).
namespace BurracowebTorneoObjects.Types
{
	public enum TorneoStato
	{
		OFF = 0,
		ON = 1,
		Concluso = 2
	}
}
