namespace VelveMex.GameManagement.Types
{
    /// <summary>
    /// The status of a tournament
    /// </summary>
    public enum TorneoStatus
    {
        //Not Defined
        Inesistente = -1,
        //Iscrizioni Aperte
        Aperto = 0,
        //Torneo in Svolgimento
        Svolgimento = 1,
        // turno in corso
        TurnoInCorso = 2,
        // nessun turno defenito
        NessunTurnoDefinito = 3,
        //Torneo in Svolgimento mancano alcuni utenti
        AlcuniUtentiAssenti = 4,
        //Torneo Completato
        Completo = 5
    }
}
