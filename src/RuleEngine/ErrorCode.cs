namespace VelveMex.GameManagement.RuleEngine
{
    /// <summary>
    /// Codice di errore associato alla combinazione.
    /// 
    /// NO_ERROR		Combinazione corretta
    /// FEW_CARDS		Numero di carte insufficienti.
    /// NO_COMBINATION	Nessuna combinazione
    /// TRIS_ALREADY_PRESENT	Tris già aperto sul tavolo
    /// TOO_MANY_CARDS			più di tre carte di valore diverso
    /// SUIT_ERROR				seme sbagliato
    /// NO_CARDS_IN_HAND		nessuna carta in mano
    /// NO_BURRACO				più di tre carte delo stesso seme
    /// NOT_POSSIBLE_DISCARD	scarto non possibile
    /// ONLY_PINELLA_IN_HAND	scarto non possibile
    /// TOO_MANY_PINELLE		+ di tre pinelle
    /// INSERTION_NOT_POSSIBLE	inserimento non possibile
    /// PINELLE_IN_TRIS			pinelle nel tris
    /// DIFFERENT_FROM_TRIS		inserimento in tris uguale resto scala
    /// ACE_ALREADY_PRESENT		asso già aperto
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// UNDEFINED is -1 so that 0 is left for NO_ERROR.
        /// </summary>
        UNDEFINED = -1,
        NO_ERROR = 0,
        FEW_CARDS = 1,
        NO_COMBINATION = 2,
        TRIS_ALREADY_PRESENT = 3,
        TOO_MANY_CARDS = 4,
        SUIT_ERROR = 5,
        NO_CARDS_IN_HAND = 6,
        NO_BURRACO = 7,
        NOT_POSSIBLE_DISCARD = 8,
        ONLY_PINELLA_IN_HAND = 9,
        TOO_MANY_PINELLE = 10,
        INSERTION_NOT_POSSIBLE = 11,
        PINELLE_IN_TRIS = 12,
        DIFFERENT_FROM_TRIS = 13,
        ACE_ALREADY_PRESENT = 14
    }
}
