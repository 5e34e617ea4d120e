/*
 * Runs one server-side card match over a communication session. Initialize hooks the session
 * events, and each incoming command or document message is dispatched by code to methods that
 * shuffle, cut, build the two pozzetti, deal, draw, discard, lay down sets and score. Every move
 * also refreshes per-seat snapshot arrays indexed by table position: hand, discard and pozzetto
 * flags, and player status. A returning, substitute or restored player picks up a seat from them,
 * and a compressed serialization of the whole state is appended per move. Abandonment runs through
 * a one-shot timer and polls of the remaining players; tournament matches also write results
 * through the tournament objects.
 */
namespace VelveMex.GameManagement.Server
{
    using System;
    using System.Text;
    using System.Data;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using log4net;
    using VelveMex.CommunicationLayer;
    using VelveMex.CommunicationLayer.Server;
    using VelveMex.GameManagement.Types;
    using VelveMex.GameManagement.Gateways;
	using VelveMex;
	using BurracowebTorneoObjects;

	
	/// <summary>
	/// Holds the table as four seat references plus parallel snapshot arrays. A seat reference is
	/// not cleared when its player leaves, so occupancy is decided by IsPositionOccupied, which
	/// reads leavedUsers, and not by a null check on NordPlayer and the others. Most methods mutate
	/// shared state without locking; only the abandon timer handler, document messages and
	/// ReadyToPlay run under lock(this).
	/// </summary>
	public class ServerMatch : BaseMatch
	#region Dichiarazioni 
	{
		/// <summary>
		/// Backing delegate for PlayerAbandonedMatch. OnPlayerAbandonedMatch raises it once per
		/// abandoned username, with that player's computed penalty, when an abandon poll decides to
		/// let substitutes in or to shut the match down.
		/// </summary>
		private PlayerEventHandler playerAbandonedMatch;

		/// <summary>
		/// Grand-total threshold that ends a Libera match in CheckClosingMatchConditions. After a
		/// hand is scored, the match ends as soon as either side's GrandTotal is 2005 or more;
		/// otherwise only the set closes and play continues.
		/// </summary>
		private static int FINAL_SCORE = 2005;
        /// <summary>
        /// Cards dealt to each seat per hand, passed to DistributesCards both by the
        /// DistributeCards command and by ReadyToPlay. The pozzetto sizes in CreatesPozzetti are
        /// written there as literals and do not read this constant.
        /// </summary>
        private static int NUMBER_OF_CARDS = 11;
        /// <summary>
        /// Milliseconds passed to the abandon timer constructor. After a player leaves mid-match,
        /// the remaining players get 120 000 ms before OnAbandonTimerElapsed first polls them.
        /// </summary>
        private static int TIMEOUT_ABANDON = 120000;         /* 2 minuti */
        /// <summary>
        /// Milliseconds the abandon timer is switched to whenever an abandon poll result restarts
        /// it, so follow-up polls come every 60 000 ms rather than every 120 000.
        /// </summary>
        private static int POLL_TIMEOUT = 60000;             /* 1 minuto */
        /// <summary>
        /// ultimo turno nell'incontro
        /// </summary>
        private static int LASTTURNNUMBERFOURPLAYERS = 6;
        /// <summary>
        /// logger
        /// </summary>
        private log4net.ILog logger;
        /// <summary>
        /// identificativo match
        /// </summary>
        private int matchID;
        /// <summary>
        /// stato del match
        /// </summary>
        private MatchStatus matchStatus;
        /// <summary>
        /// pozzetto di alto
        /// </summary>
        private CardSet topPozzetto;
        /// <summary>
        /// pozzetto di basso
        /// </summary>
        private CardSet bottomPozzetto;
        /// <summary>
        /// mazzo di gioco
        /// </summary>
        private CardStack playingCardStack;
        /// <summary>
        /// carte scartate
        /// </summary>
        private CardSet discardCardSet;
        /// <summary>
        /// costruzioni sul tavolo appartenenti a Nord e Sud
        /// </summary>
        private Hashtable nsCardSetOnTable;
        /// <summary>
        /// costruzioni sul tavolo appartenenti a Est e Ovest
        /// </summary>
        private Hashtable eoCardSetOnTable;
        /// <summary>
        /// flag di presa pozzetto di alto
        /// </summary>
        private bool firstPozzettoTaken;
        /// <summary>
        /// flag presa pozzetto di Nord-Sud
        /// </summary>
        private bool nordSudPozzettoTaken;
        /// <summary>
        /// flag presa pozzetto di basso
        /// </summary>
        private bool secondPozzettoTaken;
        /// <summary>
        /// flag presa pozzetto di Est-Ovest
        /// </summary>
        private bool estOvestPozzettoTaken;
        /// <summary>
        /// giocatore di nord nel match
        /// </summary>
        private ServerPlayer nordPlayer;
        /// <summary>
        /// giocatore di ovest nel match
        /// </summary>
        private ServerPlayer ovestPlayer;
        /// <summary>
        /// giocatore di sud nel match
        /// </summary>
        private ServerPlayer sudPlayer;
        /// <summary>
        /// giocatore di est nel match
        /// </summary>
        private ServerPlayer estPlayer;
        /// <summary>
        /// giocatore che inizia la partita
        /// </summary>
        private ServerPlayer playerWhoStartSet;
        /// <summary>
        /// tabella dei punteggi di Nord-Sud
        /// </summary>
        private ScoreTable nordSudScoreTable;
        /// <summary>
        /// tabella dei punteggi di Est-Ovest
        /// </summary>
        private ScoreTable estOvestScoreTable;
        /// <summary>
        /// flag di attivazione partita
        /// </summary>
        private bool currentSetStarted;
        /// <summary>
        /// contiene le carte attuali di ciascuno dei banchi assenti
        /// </summary>
        private CardSet[] leavedUserCards;
        /// <summary>
        /// contiene lo stato per ciascun banco assente rispetto alla scarta
        /// </summary>
        private bool[] leavedUsersCanDiscardStatus;
        /// <summary>
        /// contien eil flag rispetto alla presa di pozzetto per ciascun banco assente
        /// </summary>
        private bool[] leavedUsersPozzettoTakenStatus;
        /// <summary>
        /// contiene la lista dei banchi assenti dal match
        /// </summary>
        private bool[] leavedUsers;
        /// <summary>
        /// contiene la lista degli username relativi ai banchi assenti
        /// </summary>
        private string[] leavedUsernames;
        /// <summary>
        /// contiene lo stato di ciascun banco assente all'interno dell'incontro
        /// </summary>
        private PlayerMatchStatus[] leavedUsersMatchStatus;
        /// <summary>
        /// Compressed serialized snapshots added by UpdateMatchSteps after each draw, discard,
        /// discard-pile take, lay-down and each set's deal. GetMatchSteps returns the whole list to
        /// the requester. Nothing in this class removes entries, so the list grows for the life of
        /// the match.
        /// </summary>
        private ArrayList MatchSteps = new ArrayList();
        /// <summary>
        /// posizione del lato in dare.
        /// </summary>
        private OnTablePosition sideInTurn;
        /// <summary>
        /// contiene l'oggetto di gestione votazioni per l'abbandono di un banco
        /// <remarks>E' da notare che l'abbandono si intende sempre subito dopo l'inizio di una smazzata.
        /// Bene, se l'utente non riceve risposte entro 2 minuti il match viene chiuso immediatamente e
        /// viene assegnato la partita persa ai due banchi presenti. Se invece l'utente riceve una risposta di consenso
        /// all'abbandono o di sostituzione del proprio banco il match viene messo in attesa nuovamente.</remarks>
        /// </summary>
        private PollManager currentPoll;
        /// <summary>
        /// contiene l'oggetto di gestione votazioni per l'abbandono di un banco, l'utente interessato non riceve alcuna autorizzazione
        /// </summary>
        private PollManager currentAbandonRequestPoll;
        /// <summary>
        /// contiene l'oggetto di gestione votazioni per la sospensione di un match
        /// </summary>
        private PollManager currentSuspensionRequestPoll;
        /// <summary>
        /// identifica l'utente che ha già chiesto la sospensione del match
        /// </summary>
        private Guid currentSuspensionRequestPlayerId;
        /// <summary>
        /// State reached by the abandon flow, held as one of the PollManager POLL_ constants.
        /// OnAbandonTimerElapsed reads it. With POLL_WAITRETURN it sends the three-way poll (wait,
        /// allow a substitute, close). With any other value it sends the two-way poll (wait for a
        /// substitute or close).
        /// </summary>
        private int currentPollStatus;
        /// <summary>
        /// Id of the player whose early-abandon request is being voted on. The poll result is
        /// addressed to this id, and a unanimous grant adds it to playersAllowedToAbandon.
        /// </summary>
        private Guid currentAbandonRequestPlayerId;
        /// <summary>
        /// Players granted an early abandon by a unanimous vote. When one of them leaves,
        /// OnPlayerLeavedMatch frees the seat for a substitute instead of recording an abandonment.
        /// The id is removed at that point, so the grant is used once.
        /// </summary>
        private List<Guid> playersAllowedToAbandon;
        /// <summary>
        /// Abandoned seats keyed by lower-cased username, so a returning player matches whatever
        /// case they log in with. SortedList.Add throws on a repeated key, hence the ContainsKey
        /// check before Add in OnPlayerLeavedMatch. Deserialize fills it with every stored player
        /// of a restored match.
        /// </summary>
        private SortedList<string, OnTablePosition> abandonedPlayers;
        /// <summary>
        /// One-shot timer (AutoReset false). Its Elapsed handler runs OnAbandonTimerElapsed under
        /// lock(this). Each unauthorized leave and each waiting poll result restarts it. It is
        /// stopped when the table is full again, when the last abandoner returns, or when the match
        /// is shut down.
        /// </summary>
        private System.Timers.Timer abandonTimer;
        /// <summary>
        /// When false, the SetPlayerPosition overload with a result seats only a player listed in
        /// abandonedPlayers, and only at the seat they left; anyone else is made an observer. It
        /// starts true for a new match and false for a restored one, and an unauthorized leave sets
        /// it false.
        /// </summary>
        private bool allowOtherPlayers;
        /// <summary>
        /// Seats freed by a permitted leave, a tournament leave, or an abandon poll that allowed
        /// substitutes or closed the match. It is exposed through IsSubstitutedPosition and emptied
        /// by Destroy.
        /// </summary>
        private List<OnTablePosition> substitutedPositions;
        /// <summary>
        /// True only for a match built by the restoring constructor, after RetrieveMatchModel has
        /// run.
        /// </summary>
        private bool isRestored;
        /// <summary>
        /// Session that carries every message of this match. Initialize subscribes to its events,
        /// and Destroy tears it down after the player list is cleared.
        /// </summary>
        protected ServerSession session;
		/// <summary>
		/// identificativo torneo
		/// </summary>
		private int torneoID;
		/// <summary>
		/// identificativo sfida
		/// </summary>
		private int sfidaID;
		/// <summary>
		/// Temporizzatore per il torneo
		/// </summary>
		public System.Timers.Timer torneoTimer;
		/// <summary>
		/// numero di partite giocate
		/// </summary>
		public int playedCount;
		/// <summary>
		/// true, assegna l'ultimo turno
		/// </summary>
		public bool lastTurn;
		/// <summary>
		/// durata di un turno
		/// </summary>
		private int durataTurno = 120;
	#endregion
        #region Eventi

        public event PlayerEventHandler PlayerAbandonedMatch
        {
            add
            {
                playerAbandonedMatch	+=	value;
            }
            remove
            {
                playerAbandonedMatch	-=	value;
            }
        }

        #endregion (Eventi)

        #region Struttura

		/// <summary>
		/// imposta o restituisce l'identificativo del match
		/// </summary>
        public int MatchID
        {
            get
            {
                return this.matchID;
            }
            set
            {
                this.matchID = value;
            }
        }

        /// <summary>
        /// stato del match
        /// </summary>
        public MatchStatus MatchStatus
        {
            get
            {
                return this.matchStatus;
            }
			set 
			{
				matchStatus = value;	
			}
        }
		/// <summary>
		/// ottiane o imposta il mazzettto di alto
		/// </summary>
        public CardSet TopPozzetto
        {
            get
            {
                return this.topPozzetto;
            }
            set
            {
                this.topPozzetto = value;
            }
        }
		/// <summary>
		/// ottiene o imposta il pozzetto di basso
		/// </summary>
        public CardSet BottomPozzetto
        {
            get
            {
                return this.bottomPozzetto;
            }
            set
            {
                this.bottomPozzetto = value;
            }
        }
		/// <summary>
		/// ottiene o imposta il mazzo di gioco
		/// </summary>
        public CardStack PlayingCardStack
        {
            get
            {
                return this.playingCardStack;
            }
            set
            {
                this.playingCardStack = value;
            }
        }
		/// <summary>
		/// ottiene o imposta la scarta
		/// </summary>
        public CardSet DiscardCardSet
        {
            get
            {
                return this.discardCardSet;
            }
            set
            {
                this.discardCardSet = value;
            }
        }
		/// <summary>
		/// ottiene o imposta le carte sul tavolo di Nord-Sud
		/// </summary>
        public Hashtable NSCardSetOnTable
        {
            get
            {
                return this.nsCardSetOnTable;
            }
            set
            {
                this.nsCardSetOnTable = value;
            }
        }
		/// <summary>
		/// ottiene o imposta le carte sul tavolo di Est-Ovest
		/// </summary>
        public Hashtable EOCardSetOnTable
        {
            get
            {
                return this.eoCardSetOnTable;
            }
            set
            {
                this.eoCardSetOnTable = value;
            }
        }
		/// <summary>
		/// ottiene o imposta lo stato di presa del pozzetto di alto
		/// </summary>
        public bool FirstPozzettoTaken
        {
            get
            {
                return this.firstPozzettoTaken;
            }
            set
            {
                this.firstPozzettoTaken = value;
            }
        }
		/// <summary>
		/// ottiene o imposta lo stato di presa del pozzetto di basso
		/// </summary>
        public bool SecondPozzettoTaken
        {
            get
            {
                return this.secondPozzettoTaken;
            }
            set
            {
                this.secondPozzettoTaken = value;
            }
        }
		/// <summary>
		/// otteniene o imposta lo stato di presa del pozzetto di Nord-Sud
		/// </summary>
        public bool NordSudPozzettoTaken
        {
            get
            {
                return this.nordSudPozzettoTaken;
            }
            set
            {
                this.nordSudPozzettoTaken = value;
            }
        }
		/// <summary>
		/// ottiene o imposta lo stato di presa del pozzetto di Est-Ovest
		/// </summary>
        public bool EstOvestPozzettoTaken
        {
            get
            {
                return this.estOvestPozzettoTaken;
            }
            set
            {
                this.estOvestPozzettoTaken = value;
            }
        }
		/// <summary>
		/// ottiene o imposta le informazioni su Nord
		/// </summary>
        public ServerPlayer NordPlayer
        {
            get
            {
                return this.nordPlayer;
            }
            set
            {
                this.nordPlayer = value;
            }
        }
		/// <summary>
		/// otteniene o imposta le informazioni su Ovest
		/// </summary>
        public ServerPlayer OvestPlayer
        {
            get
            {
                return this.ovestPlayer;
            }
            set
            {
                this.ovestPlayer = value;
            }
        }
		/// <summary>
		/// ottiene o imposta le infomrazioni su Sud
		/// </summary>
        public ServerPlayer SudPlayer
        {
            get
            {
                return this.sudPlayer;
            }
            set
            {
                this.sudPlayer = value;
            }
        }
        /// <summary>
        /// restituisce, se presente, il giocatore attuale a cui tocca dare evidenziato
        /// </summary>
        public ServerPlayer PlayerInTurn
        {
            get
            {
                ServerPlayer sp = null;
                // Checks the seats in the fixed order Nord, Est, Ovest, Sud and returns the first
                // player whose IsInTurn is true. It returns null when no seat reference exists or
                // none is in turn, and it does not read sideInTurn.
                if (this.NordPlayer != null && this.NordPlayer.IsInTurn)
                {
                    sp = this.NordPlayer;
                }
                else if (this.EstPlayer != null && this.EstPlayer.IsInTurn)
                {
                    sp = this.EstPlayer;
                }
                else if (this.OvestPlayer != null && this.OvestPlayer.IsInTurn)
                {
                    sp = this.OvestPlayer;
                }
                else if (this.SudPlayer != null && this.SudPlayer.IsInTurn)
                {
                    sp = this.SudPlayer;
                }
                return sp;
            }
        }
		/// <summary>
		/// otteniene o imposta le informazioni sul giocatore che inizia la partita
		/// </summary>
        public ServerPlayer PlayerWhoStartSet
        {
            get
            {
                return this.playerWhoStartSet;
            }
            set
            {
                this.playerWhoStartSet = value;
            }
        }
		/// <summary>
		/// ottiene o imposta le informazioni sul giocatore a Est in gioco
		/// </summary>
        public ServerPlayer EstPlayer
        {
            get
            {
                return this.estPlayer;
            }
            set
            {
                this.estPlayer = value;
            }
        }
		/// <summary>
		/// otteniene il punteggio di Nord-Sud presente nella tabella relativa
		/// </summary>
        public int NordSudScore
        {
            get
            {
                // Grand total of the Nord-Sud table. CheckClosingMatchConditions compares it with
                // FINAL_SCORE, and UpdatePunteggioSfida stores it as a couple result. In this
                // class ResetGrandTotal is called only when the first set starts in ReadyToPlay;
                // Deserialize replaces the table outright.
                return this.nordSudScoreTable.GrandTotal;
            }
        }
		/// <summary>
		/// ottiene il punteggio di Est-Ovest presente nella tabella relativa
		/// </summary>
        public int EstOvestScore
        {
            get
            {
                return this.estOvestScoreTable.GrandTotal;
            }
        }

        public bool CurrentSetStarted
        {
            get
            {
                // Set true when ReadyToPlay deals a set, and false when
                // CheckClosingMatchConditions closes a set without ending the match. It is sent to
                // observers and written by Serialize, so a restored match knows whether a hand was
                // in progress.
                return this.currentSetStarted;
            }
        }
        #endregion (Struttura)

		#region Proprietà

		/// <summary>
		/// ottiene il canale del match corrente
		/// </summary>
		public ServerMatchChannel ParentMatchChannel
        {
            get
            {
                // Casts the base-class channel field. Both constructors store a ServerMatchChannel
                // there, so the cast holds for matches built by them.
                return (ServerMatchChannel)this.parentMatchChannel;
            }
        }
		/// <summary>
		/// ottiene il numero di giocatori in gioco nel match
		/// </summary>
		public override int NumberOfPlayers
        {
            get
            {
                // Counts occupied seats from leavedUsers, not from the numOfPlayers counter.
                // Example: Nord and Est seated, Sud and Ovest never filled gives 1 + 1 + 0 + 0 =
                // 2. OnAbandonTimerElapsed and SetPlayerInMatch compare this count with
                // (int)MatchType to decide whether the table is full.
                int num = 0;
                num += Convert.ToInt32(this.IsPositionOccupied(OnTablePosition.Nord));
                num += Convert.ToInt32(this.IsPositionOccupied(OnTablePosition.Est));
                num += Convert.ToInt32(this.IsPositionOccupied(OnTablePosition.Ovest));
                num += Convert.ToInt32(this.IsPositionOccupied(OnTablePosition.Sud));
                return num;
            }
        }
		/// <summary>
		/// ottiene lo stato di ripristino del match
		/// </summary>
        public bool IsRestored
        {
            get
            {
                return this.isRestored;
            }
        }
		/// <summary>
		/// ottiene o imposta il torneo
		/// </summary>
		public int TorneoID
		{
			get{return torneoID;}
			set{torneoID = value;}
		}
		/// <summary>
		/// ottiene o imposta la sfida
		/// </summary>
		public int SfidaID
		{
			get{return sfidaID;}
			set{sfidaID = value;}

		}
		/// <summary>
		/// ottiene o imposta la durata del turno per il torneo
		/// in secondi
		/// </summary>
		public int DurataTurno
		{
			// Tournament turn length in seconds. Both constructors compute the tournament timer
			// interval from it (120 * 1000 = 120 000 ms with the default). The setter changes only
			// the field, not an already built timer.
			get{return durataTurno;}
			set{durataTurno = value;}
		}
		#endregion



		#region Costruttori

		/// <summary>
		/// Builds a fresh match bound to a session. Every seat starts empty (leavedUsers all true),
		/// the snapshots are blank, no poll is open, and other players may take seats. Both timers
		/// are created disabled and one-shot. matchID stays 0, so the first SaveMatchModel creates
		/// a database record and stores the new id.
		/// </summary>
		public ServerMatch(ServerSession session, ServerMatchChannel parentMatchChannel)
        {
            this.firstPozzettoTaken = false;
            this.secondPozzettoTaken = false;
            this.nordSudPozzettoTaken = false;
            this.estOvestPozzettoTaken = false;
            this.session = session;
            this.MatchId = this.session.SessionId;
            this.MatchName = this.session.SessionName;
            this.MatchType = MatchType.NotSpecified;
            this.matchStatus = MatchStatus.WaitForStart;
            this.numOfPlayers = 0;
            this.numOfObservers = 0;
            this.currentSet = 0;
            this.PlayingCardStack = new CardStack();
            this.discardCardSet = new CardSet();
            this.nsCardSetOnTable = new Hashtable();
            this.eoCardSetOnTable = new Hashtable();
            this.nordSudScoreTable = new ScoreTable();
            this.estOvestScoreTable = new ScoreTable();
            this.parentMatchChannel = parentMatchChannel;
            this.sideInTurn = OnTablePosition.None;
            // The five-slot snapshot arrays are indexed directly by (int)OnTablePosition.
            // Elsewhere the code pairs slot 1 with Nord, 2 with Est, 3 with Sud and 4 with Ovest.
            this.leavedUserCards = new CardSet[5];
            this.leavedUsersCanDiscardStatus = new bool[5];
            this.leavedUsersPozzettoTakenStatus = new bool[5];
            this.leavedUsers = new bool[5];
            this.leavedUsersMatchStatus = new PlayerMatchStatus[5];
            this.leavedUsernames = new string[5];
            for (int i = 0; i < 5; i++)
            {
                this.leavedUserCards[i] = new CardSet();
                this.leavedUsersCanDiscardStatus[i] = false;
                this.leavedUsersPozzettoTakenStatus[i] = false;
                // True means the seat is empty. SetPlayerInMatch sets it false when a player sits,
                // and OnPlayerLeavedMatch sets it true when a seated player leaves.
                this.leavedUsers[i] = true;
                this.leavedUsersMatchStatus[i] = PlayerMatchStatus.NotSet;
                this.leavedUsernames[i] = string.Empty;
            }
            this.currentPoll = null;
            this.currentPollStatus = PollManager.POLL_WAITRETURN;
            this.abandonTimer = new System.Timers.Timer(ServerMatch.TIMEOUT_ABANDON);
            this.abandonTimer.Enabled = false;
            this.abandonTimer.AutoReset = false;
            // Runs the handler inside lock(this), the same lock taken around document messages and
            // the ReadyToPlay command. A timer-driven poll therefore cannot be built while votes
            // are counted or a set is dealt.
            this.abandonTimer.Elapsed += (timer, elapsed) => { lock (this) { this.OnAbandonTimerElapsed(timer, elapsed); } };
            this.abandonedPlayers = new SortedList<string, OnTablePosition>();
            this.allowOtherPlayers = true;
            this.substitutedPositions = new List<OnTablePosition>();
            this.currentAbandonRequestPlayerId = Guid.Empty;
            this.playersAllowedToAbandon = new List<Guid>();
            this.currentAbandonRequestPoll = null;
            this.currentSuspensionRequestPoll = null;
            this.currentSuspensionRequestPlayerId = Guid.Empty;
			this.torneoTimer = new System.Timers.Timer();
			// The interval is fixed here from durataTurno at construction: 120 seconds becomes 120
			// 000 ms.
			this.torneoTimer.Interval = this.durataTurno*1000;
			this.torneoTimer.Enabled = false;
			this.torneoTimer.AutoReset = false;
			// When the timer fires, OnTorneoTimerElapsed only raises lastTurn; CheckLastTurn then
			// counts the discards that remain before the match ends.
			this.torneoTimer.Elapsed +=new System.Timers.ElapsedEventHandler(this.OnTorneoTimerElapsed);
			this.isRestored = false;
            this.logger = LogManager.GetLogger(this.GetType());
        }

        /// <summary>
        /// Rebuilds a stored match. Setup matches the other constructor, but it keeps the given
        /// database id and starts with allowOtherPlayers false. RetrieveMatchModel then reloads
        /// cards, scores and per-seat snapshots and lists every stored player as abandoned, so only
        /// those users can reclaim their own seats.
        /// </summary>
        public ServerMatch(int matchID, ServerSession session, ServerMatchChannel parentMatchChannel)
        {
            this.firstPozzettoTaken = false;
            this.secondPozzettoTaken = false;
            this.nordSudPozzettoTaken = false;
            this.estOvestPozzettoTaken = false;
            this.matchID = matchID;
            this.session = session;
            this.MatchId = this.session.SessionId;
            this.MatchName = this.session.SessionName;
            this.MatchType = MatchType.NotSpecified;
            this.matchStatus = MatchStatus.WaitForStart;
            this.numOfPlayers = 0;
            this.numOfObservers = 0;
            this.currentSet = 0;
            this.PlayingCardStack = new CardStack();
            this.discardCardSet = new CardSet();
            this.nsCardSetOnTable = new Hashtable();
            this.eoCardSetOnTable = new Hashtable();
            this.nordSudScoreTable = new ScoreTable();
            this.estOvestScoreTable = new ScoreTable();
            this.parentMatchChannel = parentMatchChannel;
            this.sideInTurn = OnTablePosition.None;
            this.leavedUserCards = new CardSet[5];
            this.leavedUsersCanDiscardStatus = new bool[5];
            this.leavedUsersPozzettoTakenStatus = new bool[5];
            this.leavedUsers = new bool[5];
            this.leavedUsersMatchStatus = new PlayerMatchStatus[5];
            this.leavedUsernames = new string[5];
            for (int i = 0; i < 5; i++)
            {
                this.leavedUserCards[i] = new CardSet();
                this.leavedUsersCanDiscardStatus[i] = false;
                this.leavedUsersPozzettoTakenStatus[i] = false;
                this.leavedUsers[i] = true;
                this.leavedUsersMatchStatus[i] = PlayerMatchStatus.NotSet;
                this.leavedUsernames[i] = string.Empty;
            }
            this.currentPoll = null;
            this.currentPollStatus = PollManager.POLL_WAITRETURN;
            this.abandonTimer = new System.Timers.Timer(ServerMatch.TIMEOUT_ABANDON);
            this.abandonTimer.Enabled = false;
            this.abandonTimer.AutoReset = false;
            this.abandonTimer.Elapsed += (timer, elapsed) => { lock (this) { this.OnAbandonTimerElapsed(timer, elapsed); } };
            this.abandonedPlayers = new SortedList<string, OnTablePosition>();
             this.allowOtherPlayers = false;
            this.substitutedPositions = new List<OnTablePosition>();
            this.currentAbandonRequestPlayerId = Guid.Empty;
            this.playersAllowedToAbandon = new List<Guid>();
            this.currentAbandonRequestPoll = null;
            this.currentSuspensionRequestPoll = null;
            this.currentSuspensionRequestPlayerId = Guid.Empty;
			this.torneoTimer = new System.Timers.Timer(this.durataTurno*1000);
			this.torneoTimer.Enabled = false;
			this.torneoTimer.AutoReset = false;
			this.torneoTimer.Elapsed +=new System.Timers.ElapsedEventHandler(this.OnTorneoTimerElapsed);
            this.logger = LogManager.GetLogger(this.GetType());
            // Must run after every collection above exists, because Deserialize clears the
            // on-table hashtables, fills the snapshot arrays and adds to abandonedPlayers.
            this.RetrieveMatchModel();
            this.isRestored = true;
        }

        #endregion(Costruttori)

        #region BaseMatch
		/// <summary>
		/// inizializza il match
		/// </summary>
		public override void Initialize()
		{
			// Subscribes this match to the session's command, document, event, error, join and
			// leave events. The constructors subscribe nothing but the timers, so messages reach
			// the match only after Initialize has been called.
			session.CommandMessageReceived += new MessageEventHandler(session_CommandMessageReceived);
			session.DocumentMessageReceived += new VelveMex.CommunicationLayer.MessageEventHandler(session_DocumentMessageReceived);
            session.EventMessageReceived += new VelveMex.CommunicationLayer.MessageEventHandler(session_EventMessageReceived);
			session.ErrorMessageReceived += new MessageEventHandler(session_ErrorMessageReceived);
			session.UserJoinedSession +=new UserEventHandler(session_UserJoinedSession);
			session.UserLeavedSession +=new UserEventHandler(session_UserLeavedSession);
		}
		/// <summary>
		/// distrugge le intanza del match
		/// </summary>
		public override void Destroy()
		{
			// Clears the player list, destroys the session and clears the substitution and
			// permission lists. It then stops and disposes the abandon timer and deletes the
			// stored leave records for this match id.
			this.players.Clear();
			this.session.Destroy();
            this.substitutedPositions.Clear();
            this.playersAllowedToAbandon.Clear();
            if (this.abandonTimer != null)
            {
                this.abandonTimer.Enabled = false;
                this.abandonTimer.Stop();
                this.abandonTimer.Dispose();
            }
            new MatchDataGateway().ClearLeavedMatches(this.MatchId);
		}
		/// <summary>
		/// restituisce i dettagli del match corrente in formato XML
		/// </summary>
		public string GetMatchDetails()
        {
            string code = string.Empty;
            // Empty seats are passed as null. The formatter takes the seats in the order nord,
            // ovest, sud, est.
            IPlayer nord = this.IsPositionOccupied(OnTablePosition.Nord) ? this.NordPlayer : null;
            IPlayer est = this.IsPositionOccupied(OnTablePosition.Est) ? this.EstPlayer : null;
            IPlayer ovest = this.IsPositionOccupied(OnTablePosition.Ovest) ? this.OvestPlayer : null;
            IPlayer sud = this.IsPositionOccupied(OnTablePosition.Sud) ? this.SudPlayer : null;
            code = this.messageFactory.FormatMatchDetails(this.MatchId, this.MatchType, this.MatchSetType, this.MatchStatus, this.AllowObservers, this.NumberOfSets, this.CurrentSet, this.NumberOfPlayers, this.NumberOfObservers, nord, ovest, sud, est);
            return code;
        }
		#endregion
        #region Eventi

        /// <summary>
        /// notifica l'ingresso di un utente nella sessione del match
        /// </summary>
        protected void session_UserJoinedSession(object sender, UserEventArgs e)
        {
            // Turns a session join into a match join; OnPlayerJoinedMatch records the id before
            // the base handler runs.
            PlayerEventArgs pe = new PlayerEventArgs(e.UserId, e.Username);
            this.OnPlayerJoinedMatch(pe);
        }

        /// <summary>
        /// notifica l'uscita di un utente dalla sessione del match
        /// </summary>
        protected void session_UserLeavedSession(object sender, UserEventArgs e)
        {
            // Carries the admin and hidden-observer flags and the role. OnPlayerLeavedMatch uses
            // the role to record an admin's abandon as a guest abandon.
            PlayerEventArgs pe = new PlayerEventArgs(e.UserId, e.Username, e.IsAdmin, e.IsHiddenObserver);
            pe.Role = e.Role;
            this.OnPlayerLeavedMatch(pe);
        }

		/// <summary>
		/// notifica l'abbandono del match da parte di un giocatore
		/// </summary>
        protected void OnPlayerAbandonedMatch(PlayerEventArgs e)
        {
            // Subscribers run synchronously on the calling thread. From ProcessDocumentMessage,
            // that means inside the lock(this) taken for document messages.
            if (playerAbandonedMatch != null)
            {
                playerAbandonedMatch(this, e);  
            }
        }

        /// <summary>
        /// aggiunge il giocatore al match
        /// </summary>
        protected override void OnPlayerJoinedMatch(PlayerEventArgs e)
        {
            // Duplicate joins do not change the counters, so numOfUsers rises once per distinct
            // id; Monitor guards only the Add itself. The base handler runs for every join,
            // duplicates included.
            if (!this.players.Contains(e.UserId))
            {
                this.numOfUsers++;
                System.Threading.Monitor.Enter(this.players);
                this.players.Add(e.UserId);
                System.Threading.Monitor.Exit(this.players);
            }
            base.OnPlayerJoinedMatch(e);
        }

        /// <summary>
        /// elimina il giocatore dal match e carica lo stato relativo alle carte in mano, stato di pozzetto preso e della possibilità di scarta
        /// </summary>
        /// <remarks>Se lo stato del match non è attivo oppure l'utente è un osservatore, il caricamento dello stato del match non deve avvenire.</remarks>
        protected override void OnPlayerLeavedMatch(PlayerEventArgs e)
        {
            // Processes only ids present in the match. For a seated player it frees the seat and
            // sends a seat-cleared event to the whole parent channel. Depending on the match state
            // and on whether the player had permission to leave, it may also record an abandonment
            // and start the abandon timer.
            if (this.players.Contains(e.UserId))
            {
                ServerPlayer leavedPlayer = (ServerPlayer)PlayersDirectory.GetPlayerById(e.UserId);
                System.Threading.Monitor.Enter(this.players);
                this.players.Remove(e.UserId);
                System.Threading.Monitor.Exit(this.players);
                // Observers only lower the user and observer counters; seated players lower the
                // user and player counters and free their seat.
                if (!leavedPlayer.IsObserver)
                {
                    this.numOfUsers--;
                    this.numOfPlayers--;
                    // Marks the seat empty but keeps the seat reference and every snapshot, so the
                    // hand and flags can be handed to whoever sits there next.
                    this.leavedUsers[(int)leavedPlayer.TablePosition] = true;
                    // Abandon handling applies only while the match is in play (not Created,
                    // WaitForStart or Completed) and someone is still seated. NumberOfPlayers
                    // already excludes the leaver: one leaving a full four-player table leaves 3;
                    // the last one leaving leaves 0 and skips this block.
                    if (this.MatchStatus != MatchStatus.Created && this.MatchStatus != MatchStatus.WaitForStart && this.MatchStatus != MatchStatus.Completed && this.NumberOfPlayers > 0)
                    {
                        // A leave counts as an abandonment only if the player had no granted early
                        // abandon and the match is not a tournament (torneoID is 0).
                        if (!this.playersAllowedToAbandon.Contains(leavedPlayer.PlayerId) && this.torneoID == 0)
                        {
                            string key = leavedPlayer.Username.ToLower();
                            // The abandonment is recorded once per username, in memory and in the
                            // database with the seat number, so a second leave under the same name
                            // adds nothing.
                            if (!this.abandonedPlayers.ContainsKey(key))
                            {
                                this.abandonedPlayers.Add(key, leavedPlayer.TablePosition);
                                new MatchDataGateway().SetLeavedMatch(leavedPlayer.Username, this.MatchId, (int)leavedPlayer.TablePosition);
                            }
                            // An open abandon poll is resized to one answer per seated player, and
                            // an open early-abandon poll to one fewer, the same sizes those polls
                            // get when they are created.
                            if (this.currentPoll != null)
                            {
                                this.currentPoll.ChangeRequiredResponses(this.NumberOfPlayers);
                            }
                            if (this.currentAbandonRequestPoll != null)
                            {
                                this.currentAbandonRequestPoll.ChangeRequiredResponses(this.NumberOfPlayers - 1);
                            }
                            // Restarts the abandon flow in the waiting state and blocks other
                            // players from sitting. The one-shot timer is started, so the
                            // remaining players are polled after its current interval.
                            this.currentPollStatus = PollManager.POLL_WAITRETURN;
                            this.allowOtherPlayers = false;
                            this.abandonTimer.Enabled = true;
                            this.abandonTimer.Start();
                            // A leaver with the Admin role is also recorded as a guest abandon;
                            // SetPlayerPosition removes that record when the player returns to the
                            // seat.
                            if (e.Role == UserRole.Admin)
                            {
                                PlayerDataGateway.AddGuestAbbandon(e.Username);
                            }
                        }
                        else
                        {
                            // Permitted and tournament leavers free the seat for a substitute, and
                            // the grant is consumed. Other players may then sit, and the state
                            // moves to POLL_ALLOWANOTHER, so a timer firing asks about waiting for
                            // a substitute.
                            if (!this.substitutedPositions.Contains(leavedPlayer.TablePosition))
                            {
                                this.substitutedPositions.Add(leavedPlayer.TablePosition);
                            }
                            this.playersAllowedToAbandon.Remove(leavedPlayer.PlayerId);
                            this.allowOtherPlayers = true;
                            this.currentPollStatus = PollManager.POLL_ALLOWANOTHER;
							// Tournament matches do not start the abandon timer here, so no
							// abandon poll follows from this leave.
							if(this.torneoID == 0)
							{
								this.abandonTimer.Enabled = true;
								this.abandonTimer.Start();
							}

                        }
                    }
                    // The trailing true marks the seat as freed; SetPlayerPosition sends the same
                    // event with false when a seat is taken.
                    IMessage newMessage = this.messageFactory.CreateEventMessagePlayerPositionSet(leavedPlayer.PlayerId, Convert.ToInt32(leavedPlayer.TablePosition), this.MatchId, true);
                    newMessage.ContainerId = this.ParentMatchChannel.MatchChannelId;
                    this.ParentMatchChannel.SendMessageToAll(newMessage);
                }
                else
                {
                    this.numOfUsers--;
                    this.numOfObservers--;
                }
                // Runs for observers and players alike once the id has been found in the match.
                leavedPlayer.ChangeMatchStatus(PlayerMatchStatus.NotSet);
            }
            base.OnPlayerLeavedMatch(e);
		}

        /// <summary>
        /// Runs once per timer start. In the waiting state it polls the seated players only if the
        /// table is still short of (int)MatchType seats; if everyone returned meanwhile it stops
        /// the timer and drops the poll. In any other state it polls whether to keep waiting for a
        /// substitute or to close the match.
        /// </summary>
        private void OnAbandonTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (this.currentPollStatus == PollManager.POLL_WAITRETURN)
            {
				logger.Warn("-------->Sondaggio stato del match : " + matchStatus.ToString());
                if (NumberOfPlayers != (int)MatchType)
                {
                    SortedList<int, string> allowedResponses = CreateAllowedResponsesForAbandon();
                    // The poll is sized to the seated players, for example 3 after one of four
                    // leaves. WaitAnother is the response code given to the PollManager
                    // constructor.
                    this.currentPoll = new PollManager(allowedResponses, (int)VelveMex.GameManagement.ResponseTypes.WaitAnother, NumberOfPlayers);
                    // Example: two recorded abandoners give the title "2 giocatore/i hanno
                    // abbandonato la partita...".
                    string title = string.Format("{0} giocatore/i hanno abbandonato la partita. Cosa si desidera fare?", this.abandonedPlayers.Count);
                    IMessage message = messageFactory.CreateCommandMessagePollRequest(title, allowedResponses);
                    this.SendMessageToPlayers(message);
                }
                else
                {
                    this.abandonTimer.Enabled = false;
                    this.abandonTimer.Stop();
                    this.currentPoll = null;
                }
            }
            else
            {
                // The follow-up poll offers only waiting for a substitute or closing, and passes
                // ShutdownMatch to the PollManager. It again needs one answer per seated player.
                SortedList<int, string> allowedResponses = CreateAllowedResponsesForWaitAnother();
                this.currentPoll = new PollManager(allowedResponses, (int)VelveMex.GameManagement.ResponseTypes.ShutdownMatch, this.NumberOfPlayers);
                string title = "La partita è sospesa in attesa di giocatori subentranti. Cosa si desidera fare?";
                IMessage message = this.messageFactory.CreateCommandMessagePollRequest(title, allowedResponses);
                this.SendMessageToPlayers(message);
            }
        }

        /// <summary>
        /// allo scadere del tempo del turno di torneo assegna l'ultimo turno
        /// </summary>
        private void OnTorneoTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stops the one-shot timer and flags the last turn. The match does not end here;
            // CheckLastTurn ends it after enough further discards.
            this.torneoTimer.Stop();
            this.torneoTimer.Enabled = false;
            this.lastTurn = true;
        }

		/// <summary>
		/// processa il messaggio di comando ricevuto
		/// </summary>
		private void session_CommandMessageReceived(object sender, MessageEventArgs e)
		{
			IMessage message = e.Message;
			// Command messages are processed without taking the match lock; only the ReadyToPlay
			// case locks, inside the dispatcher.
			this.ProcessCommandMessage(message);

		}
		/// <summary>
		/// processa i messaggio di documento ricevuto
		/// </summary>
		private void session_DocumentMessageReceived(object sender, MessageEventArgs e)
		{
			IMessage message = e.Message;
			// Document messages (chat and poll answers) are processed under lock(this), the same
			// lock the abandon timer handler takes, so counting votes and building a timer-driven
			// poll do not interleave.
			lock (this) { this.ProcessDocumentMessage(message); }
		}

        /// <summary>
        /// processa il messaggio di evento ricevuto
        /// </summary>
        private void session_EventMessageReceived(object sender, MessageEventArgs e)
        {
            IMessage message = e.Message;
            this.ProcessEventMessage(message);

        }

        /// <summary>
        /// processa il messaggio di errore ricevuto
        /// </summary>
        private void session_ErrorMessageReceived(object sender, MessageEventArgs e)
        {
            IMessage message = e.Message;
        }

        #endregion(Interazione con MatchChannel)

        #region Elaborazione messaggi

        /// <summary>
        /// elabora il messaggio di evento del match
        /// </summary>
        protected override void ProcessEventMessage(IMessage eventMessage)
        {
            Guid senderId = Guid.Empty;
            Guid targetId = Guid.Empty;
            string senderUsername = string.Empty;
            string targetUsername = string.Empty;
            int code = eventMessage.Code;
            switch (code)
            {
                case (int)GameProtocolMessageCodes.MatchFinished:
                break;
            }
        }

		/// <summary>
		/// Elabora il messaggio di comando ricevuto
		/// </summary>
		protected override void ProcessCommandMessage(IMessage commandMessage)
		{
            // Dispatches on the message code. Each case parses its own arguments, changes state
            // through the methods below, and answers the requester through the session, each
            // player privately, or everyone. Codes without a case are ignored.
            IMessage responseMessage = null;
            Guid playerId = Guid.Empty;
            Guid targetPlayerId = Guid.Empty;
            string username = string.Empty;
            int tempStatusCode = -1;
            int tempPositionCode = -1;
            Card card = null;
			int code = commandMessage.Code;
			switch(code)
			{
                case (int)GameProtocolMessageCodes.UpdateMatch:
                    CardSet tempCardSet;
                    // Full match description for the requester; empty seats are sent as null.
                    IPlayer nord = this.IsPositionOccupied(OnTablePosition.Nord) ? this.NordPlayer : null;
                    IPlayer est = this.IsPositionOccupied(OnTablePosition.Est) ? this.EstPlayer : null;
                    IPlayer ovest = this.IsPositionOccupied(OnTablePosition.Ovest) ? this.OvestPlayer : null;
                    IPlayer sud = this.IsPositionOccupied(OnTablePosition.Sud) ? this.SudPlayer : null;
                    responseMessage = this.messageFactory.CreateResponseMessageGetMatchDetails(commandMessage, this.MatchId, this.MatchType, this.MatchSetType, this.MatchStatus, this.AllowObservers, this.NumberOfSets, this.CurrentSet, this.NumberOfPlayers, this.NumberOfObservers, nord, ovest, sud, est);
                    this.session.SendMessage(responseMessage);
                    break;
                case (int)GameProtocolMessageCodes.UpdateMatchForObserver:
                    // Counts the cards left in each hand for observers. The count comes from the
                    // live player's hand when the seat is occupied and has one, otherwise from the
                    // seat snapshot. Example: Nord left holding 7 cards, so the snapshot still has
                    // 7 and observers see 7.
                    int nordCardsRemained = 0;
                    int sudCardsRemained = 0;
                    int estCardsRemained = 0;
                    int ovestCardsRemained = 0;
                    if (this.IsPositionOccupied(OnTablePosition.Nord))
                    {
                        if (this.NordPlayer.PlayingCardSet != null)
                        {
                            nordCardsRemained = this.NordPlayer.PlayingCardSet.NumberOfCards;
                        }
                        else if (this.leavedUserCards[1] != null)
                        {
                            nordCardsRemained = this.leavedUserCards[1].NumberOfCards;
                        }
                    }
                    else if (this.leavedUserCards[1] != null)
                    {
                        nordCardsRemained = this.leavedUserCards[1].NumberOfCards;
                    }
                    if (this.IsPositionOccupied(OnTablePosition.Sud))
                    {
                        if (this.SudPlayer.PlayingCardSet != null)
                        {
                            sudCardsRemained = this.SudPlayer.PlayingCardSet.NumberOfCards;
                        }
                        else if (this.leavedUserCards[3] != null)
                        {
                            sudCardsRemained = this.leavedUserCards[3].NumberOfCards;
                        }
                    }
                    else if (this.leavedUserCards[3] != null)
                    {
                        sudCardsRemained = this.leavedUserCards[3].NumberOfCards;
                    }
                    if (this.IsPositionOccupied(OnTablePosition.Est))
                    {
                        if (this.EstPlayer.PlayingCardSet != null)
                        {
                            estCardsRemained = this.EstPlayer.PlayingCardSet.NumberOfCards;
                        }
                        else if (this.leavedUserCards[2] != null)
                        {
                            estCardsRemained = this.leavedUserCards[2].NumberOfCards;
                        }
                    }
                    else if (this.leavedUserCards[2] != null)
                    {
                        estCardsRemained = this.leavedUserCards[2].NumberOfCards;
                    }
                    if (this.IsPositionOccupied(OnTablePosition.Ovest))
                    {
                        if (this.OvestPlayer.PlayingCardSet != null)
                        {
                            ovestCardsRemained = this.OvestPlayer.PlayingCardSet.NumberOfCards;
                        }
                        else if (this.leavedUserCards[4] != null)
                        {
                            ovestCardsRemained = this.leavedUserCards[4].NumberOfCards;
                        }
                    }
                    else if (this.leavedUserCards[4] != null)
                    {
                        ovestCardsRemained = this.leavedUserCards[4].NumberOfCards;
                    }
                    
                    // Observers also receive each seat's discard and pozzetto flags from the
                    // snapshots, passed in the order Nord, Sud, Est, Ovest (slots 1, 3, 2, 4),
                    // plus the side in turn and whether a set is under way.
                    responseMessage = this.messageFactory.CreateResponseMessageGetMatchDetailsForObserver(commandMessage, this.DiscardCardSet, this.NordSudScore, this.NSCardSetOnTable, this.EstOvestScore, this.eoCardSetOnTable, this.PlayingCardStack.RemainingCardsCount, this.MatchType, nordCardsRemained, sudCardsRemained, estCardsRemained, ovestCardsRemained, this.NordSudPozzettoTaken, this.estOvestPozzettoTaken, this.sideInTurn, this.leavedUsersCanDiscardStatus[1], this.leavedUsersCanDiscardStatus[3], this.leavedUsersCanDiscardStatus[2], this.leavedUsersCanDiscardStatus[4], this.leavedUsersPozzettoTakenStatus[1], this.leavedUsersPozzettoTakenStatus[3], this.leavedUsersPozzettoTakenStatus[2], this.leavedUsersPozzettoTakenStatus[4], this.CurrentSetStarted);
                    this.session.SendMessage(responseMessage);
                    break;
                case (int)GameProtocolMessageCodes.Substitution:
                    OnTablePosition substitutedPosition;
                    // The player now at the named seat receives Clone() of that seat's snapshot
                    // hand as their playing set, and the requester is sent the snapshot cards
                    // themselves. A position that matches none of the four branches changes no
                    // hand.
                    GameProtocolMessageInterpreter.ParseCommandMessageSubstitution(commandMessage, out substitutedPosition);
                    if(substitutedPosition == OnTablePosition.Nord)
                    {
                        this.NordPlayer.PlayingCardSet = this.leavedUserCards[(int)substitutedPosition].Clone();
                    }
                    else if (substitutedPosition == OnTablePosition.Est)
                    {
                        this.EstPlayer.PlayingCardSet = this.leavedUserCards[(int)substitutedPosition].Clone();
                    }
                    else if (substitutedPosition == OnTablePosition.Sud)
                    {
                        this.SudPlayer.PlayingCardSet = this.leavedUserCards[(int)substitutedPosition].Clone();
                    }
                    else if (substitutedPosition == OnTablePosition.Ovest)
                    {
                        this.OvestPlayer.PlayingCardSet = this.leavedUserCards[(int)substitutedPosition].Clone();
                    }
                    
                    responseMessage = this.messageFactory.CreateResponseMessageForSubstitution(commandMessage, this.leavedUserCards[(int)substitutedPosition]);
                    this.session.SendMessage(responseMessage);
                    break;
				case (int)GameProtocolMessageCodes.Shuffling:
					GameProtocolMessageInterpreter.ParseCommandMessageShuffling(commandMessage, out playerId);
					this.Shuffle(playerId);
					break;
				case (int)GameProtocolMessageCodes.CutCardStack:
					GameProtocolMessageInterpreter.ParseCommandMessageCutCardStack(commandMessage, out playerId);
					this.CutCardStack(playerId);
					break;
				case (int)GameProtocolMessageCodes.DistributeCards:
					GameProtocolMessageInterpreter.ParseCommandMessageDistributeCards(commandMessage, out playerId);
					// Deals NUMBER_OF_CARDS to each seat, then sends every player in the match
					// list only their own hand. The broadcast inside DistributesCards carries only
					// a card count.
					this.DistributesCards(playerId, NUMBER_OF_CARDS);
					PlayersCollection players = this.GetPlayers();
					foreach (ServerPlayer player in players)
					{
						responseMessage = this.messageFactory.CreateResponseMessageDistributeCards(commandMessage, player.PlayerId, player.PlayingCardSet);
						player.SendMessage(responseMessage);
					}
					break;
				case (int)GameProtocolMessageCodes.TakeCardFromStack:
					GameProtocolMessageInterpreter.ParseCommandMessageTakeCardFromStack(commandMessage, out playerId);
					// Only the drawing player receives the drawn card; everyone else gets the
					// event without it. A step snapshot is taken after the draw.
					Card takenCard = this.TakeACardFromStack(playerId);
					IPlayer takingPlayer = this.GetPlayerById(playerId);
					responseMessage = this.messageFactory.CreateResponseMessageTakeACardFromStack(commandMessage, playerId, takenCard);
					takingPlayer.SendMessage(responseMessage);
                    this.UpdateMatchSteps();
					break;
				case (int)GameProtocolMessageCodes.MakePozzetti:
					GameProtocolMessageInterpreter.ParseCommandMessageMakePozzetti(commandMessage, out playerId);
					this.CreatesPozzetti(playerId);
					break;
				case (int)GameProtocolMessageCodes.DiscardCard:
					// The step snapshot is taken after the discard, then CheckLastTurn may end a
					// tournament match. DiscardCard itself may already have closed the hand or
					// passed the turn.
					GameProtocolMessageInterpreter.ParseCommandMessageDiscardCard(commandMessage, out playerId, out card);
					this.DiscardCard(playerId, card);
                    this.UpdateMatchSteps();
				    this.CheckLastTurn();
                    break;
				case (int)GameProtocolMessageCodes.TakeDiscardSet:
					GameProtocolMessageInterpreter.ParseCommandMessageTakeDiscardSet(commandMessage, out playerId);
					this.TakeDiscardCardSet(playerId);
                    this.UpdateMatchSteps();
                    break;
				case (int)GameProtocolMessageCodes.PullDownCardSet:
					// The laid-down set is echoed to the whole session. username is still empty at
					// this point, so the event args carry no name.
					GameProtocolMessageInterpreter.ParseCommandMessagePullDownCardSet(commandMessage, out playerId, out tempCardSet);
					this.PullDownCardSet(playerId, tempCardSet);
					responseMessage = this.messageFactory.CreateResponseMessageCardSetPulledDown(commandMessage, playerId, tempCardSet);
					this.session.SendMessageToAll(responseMessage);
					CardSetEventArgs cse = new CardSetEventArgs(playerId, username, tempCardSet);
					this.OnCardSetPulledDown(cse);
                    this.UpdateMatchSteps();
					break;
				case (int)GameProtocolMessageCodes.ChangePlayerStatus:
					GameProtocolMessageInterpreter.ParseCommandMessagePlayerChangeStatus(commandMessage, out playerId, out tempStatusCode);
					PlayerPersonalStatus tempStatus = PlayerPersonalStatus.Online;
					// The numeric code from the message is cast directly to PlayerPersonalStatus.
					tempStatus = (PlayerPersonalStatus)tempStatusCode;
					this.ChangeStatus(playerId, tempStatus);
					break;
				case (int)GameProtocolMessageCodes.SetPlayerPosition:
					GameProtocolMessageInterpreter.ParseCommandMessageSetPlayerPosition(commandMessage, out playerId, out tempPositionCode);
					OnTablePosition tempPosition = OnTablePosition.None;
					tempPosition = (OnTablePosition)tempPositionCode;
					bool result = false;
					// Uses the overload with an out result, so the requester learns whether they
					// got the seat or were made an observer instead.
					this.SetPlayerPosition(playerId, tempPosition, out result);
					responseMessage = this.messageFactory.CreateResponseMessageSetMatchPosition(commandMessage, playerId, result);
					this.session.SendMessage(responseMessage);
					break;
				case (int)GameProtocolMessageCodes.ReadyToPlay:
					GameProtocolMessageInterpreter.ParseCommandMessageReadyToPlay(commandMessage, out playerId);
					// Runs under lock(this) because the last ready player triggers the whole set
					// start: new deck, shuffle, cut, pozzetti and deal.
					lock (this) { this.ReadyToPlay(playerId); }
					break;
                case (int)GameProtocolMessageCodes.ObserveMatch:
					GameProtocolMessageInterpreter.ParseCommandMessagePlayerObservingMatch(commandMessage, out playerId);
					this.ObserveMatch(playerId);
					break;

                case (int)GameProtocolMessageCodes.AbandonRequest:
                    GameProtocolMessageInterpreter.ParseCommandMessageAbandonRequest(commandMessage, out playerId);
                    // Early-abandon vote. Every seated player except the requester is asked, and
                    // the poll completes after NumberOfPlayers - 1 answers; four seated means
                    // three answers. An unknown requester id starts no poll.
                    ServerPlayer requestingPlayer = (ServerPlayer)this.GetPlayerById(playerId);
                    if (requestingPlayer != null)
                    {
                        this.currentAbandonRequestPlayerId = playerId;
                        SortedList<int, string> allowedResponses = CreateAllowedResponsesForAbandonRequest();
                        this.currentAbandonRequestPoll = new PollManager(allowedResponses, (int)ResponseTypes.AbandonRequestRefused, this.NumberOfPlayers - 1);
                        string title = string.Format("{0} ha chiesto di poter abbandonare in anticipo la partita. Cosa si desidera fare?", requestingPlayer.Username);
                        IMessage message = messageFactory.CreateCommandMessagePollRequest(title, allowedResponses);
                        this.SendMessageToPlayers(message, playerId);
                    }
                    break;
                case (int)GameProtocolMessageCodes.SuspensionRequest:
                    GameProtocolMessageInterpreter.ParseCommandMessageSuspensionRequest(commandMessage, out playerId);
                    // Suspension vote, sized and addressed like the early-abandon vote: everyone
                    // seated but the requester, NumberOfPlayers - 1 answers, with
                    // SuspensionRequestRefused passed to the PollManager.
                    ServerPlayer suspendingPlayer = (ServerPlayer)this.GetPlayerById(playerId);
                    if (suspendingPlayer != null)
                    {
                        this.currentSuspensionRequestPlayerId = playerId;
                        SortedList<int, string> allowedResponses = CreateAllowedResponsesForSuspensionRequest();
                        this.currentSuspensionRequestPoll = new PollManager(allowedResponses, (int)ResponseTypes.SuspensionRequestRefused, this.NumberOfPlayers - 1);
                        string title = string.Format("{0} ha chiesto di poter sospendere la partita. Sarà possibile riprenderla in un secondo momento. Cosa si desidera fare?", suspendingPlayer.Username);
                        IMessage message = messageFactory.CreateCommandMessagePollRequest(title, allowedResponses);
                        this.SendMessageToPlayers(message, playerId);
                    }                    
                    break;
                case (int)GameProtocolMessageCodes.GetAllCardsStack:
                    // The full card stack is sent only to a requester whose IsAdmin is true;
                    // anyone else gets no reply.
                    IPlayer stackRequester = this.GetPlayerById(commandMessage.SenderId);
                    if (stackRequester != null && stackRequester.IsAdmin)
                    {
                        responseMessage = this.messageFactory.CreateResponseMessageGetAllCardStack(commandMessage, this.playingCardStack);
                        this.session.SendMessage(responseMessage);
                    }
                    break;
                case (int)GameProtocolMessageCodes.GetMatchSteps:
                    // Returns every compressed step snapshot gathered so far, in the order the
                    // moves happened.
                    responseMessage = this.messageFactory.CreateResponseMessageGetMatchSteps(commandMessage, this.MatchSteps);
                    this.session.SendMessage(responseMessage);
                    break;
                default:
                    
					break;
			}
		}
		/// <summary>
		/// Elaba il messagio di documento del match
		/// </summary>
		protected override void ProcessDocumentMessage(IMessage documentMessage)
		{
            // Handles chat and poll answers. Chat is relayed to the whole session. An answer is
            // routed by its code to the early-abandon poll, the suspension poll, or otherwise the
            // abandon poll, and is acted on once that poll reports it is complete.
            Guid senderId = Guid.Empty;
            string senderUsername = string.Empty;
            IPlayer player = null;
            int tempPollCode = -1;
            int penalty = 0;
            bool allPozzettoTaken = false;
            IMessage newMessage = null;
            IMessage messageToSend = null;
            int code = documentMessage.Code;
            switch (code)
            {
                case (int)GameProtocolMessageCodes.ChatMessage:
                    player = this.GetPlayerById(documentMessage.SenderId);
                    // A sender not found in the directory still has the chat relayed, with the raw
                    // sender id and an empty username in the event.
                    if (player != null)
                    {
                        senderId = player.PlayerId;
                        senderUsername = player.Username;
                    }
                    else
                    {
                        senderId = documentMessage.SenderId;
                        senderUsername = string.Empty;
                    }
                    this.session.SendMessageToAll(documentMessage);
                    ChatMessageEventArgs cme = new ChatMessageEventArgs(senderId, senderUsername, documentMessage.Body);
                    OnChatMessageReceived(cme);
                    break;
                case (int)GameProtocolMessageCodes.ResponseToPoll:
                    GameProtocolMessageInterpreter.ParseDocumentMessageResponseToPoll(documentMessage, out tempPollCode);
                    // An answer for a poll that is not open is dropped without reply.
                    if (tempPollCode == (int)ResponseTypes.AbandonConfirmedRequest || tempPollCode == (int)ResponseTypes.AbandonRequestRefused)
                    {
                        if (this.currentAbandonRequestPoll != null)
                        {
                            this.currentAbandonRequestPoll.AddResponse(documentMessage.SenderId, tempPollCode);
                            if (this.currentAbandonRequestPoll.IsCompleted())
                            {
                                int responsesCount = 0;
                                int winningResponse = this.currentAbandonRequestPoll.GetWinnerResponseCode(out responsesCount);
                                switch (winningResponse)
                                {
                                    case (int)ResponseTypes.AbandonConfirmedRequest:
                                        // Granted only when the count returned with the winning
                                        // answer equals every other seated player. Example: if
                                        // three players are asked and the poll reports 2
                                        // confirmations, 2 ≠ 3, so the requester is told no and
                                        // the result is treated as a refusal.
                                        if (responsesCount == this.NumberOfPlayers - 1)
                                        {
                                            this.playersAllowedToAbandon.Add(this.currentAbandonRequestPlayerId);
                                            messageToSend = this.messageFactory.CreateResponseMessageAbandonRequest(this.currentAbandonRequestPlayerId, true);
                                            this.session.SendMessage(messageToSend);
                                        }
                                        else
                                        {
                                            messageToSend = this.messageFactory.CreateResponseMessageAbandonRequest(this.currentAbandonRequestPlayerId, false);
                                            this.session.SendMessage(messageToSend);
                                            winningResponse = (int)ResponseTypes.AbandonRequestRefused;
                                        }
                                        break;
                                    case (int)ResponseTypes.AbandonRequestRefused:
                                        messageToSend = this.messageFactory.CreateResponseMessageAbandonRequest(this.currentAbandonRequestPlayerId, false);
                                        this.session.SendMessage(messageToSend);
                                        break;
                                }
                                // The poll is cleared before the result is announced, so a new
                                // request can start. A refusal goes out as a completed poll; a
                                // grant goes out as an AbandonRequestAllowed event naming the
                                // requester.
                                this.currentAbandonRequestPoll = null;
                                if (winningResponse == (int)ResponseTypes.AbandonRequestRefused)
                                {
                                    newMessage = this.messageFactory.CreateEventMessagePollCompleted((int)VelveMex.GameManagement.ResponseTypes.AbandonRequestRefused);
                                    this.session.SendMessageToAll(newMessage);
                                }
                                else
                                {
                                    newMessage = this.messageFactory.CreateEventMessageAbandonRequestAllowed(this.currentAbandonRequestPlayerId);
                                    this.session.SendMessageToAll(newMessage);
                                }
                            }
                        }
                    }
                    else if (tempPollCode == (int)ResponseTypes.SuspensionConfirmedRequest || tempPollCode == (int)ResponseTypes.SuspensionRequestRefused)
                    {
                        if (this.currentSuspensionRequestPoll != null)
                        {
                            this.currentSuspensionRequestPoll.AddResponse(documentMessage.SenderId, tempPollCode);
                            if (this.currentSuspensionRequestPoll.IsCompleted())
                            {
                                int responsesCount = 0;
                                int winningResponse = this.currentSuspensionRequestPoll.GetWinnerResponseCode(out responsesCount);
                                switch (winningResponse)
                                {
                                    case (int)ResponseTypes.SuspensionConfirmedRequest:
                                        // Same unanimity rule as the abandon request. Example:
                                        // with four seated, only 3 confirmations out of 3 suspend
                                        // the match.
                                        if (responsesCount == this.NumberOfPlayers - 1)
                                        {
                                            messageToSend = this.messageFactory.CreateResponseMessageSuspensionRequest(this.currentSuspensionRequestPlayerId, true);
                                            this.session.SendMessage(messageToSend);
                                        }
                                        else
                                        {
                                            messageToSend = this.messageFactory.CreateResponseMessageSuspensionRequest(this.currentSuspensionRequestPlayerId, false);
                                            this.session.SendMessage(messageToSend);
                                            winningResponse = (int)ResponseTypes.SuspensionRequestRefused;
                                        }
                                        break;
                                    case (int)ResponseTypes.SuspensionRequestRefused:
                                        messageToSend = this.messageFactory.CreateResponseMessageSuspensionRequest(this.currentSuspensionRequestPlayerId, false);
                                        this.session.SendMessage(messageToSend);
                                        break;
                                }
                                this.currentSuspensionRequestPoll = null;
                                if (winningResponse == (int)ResponseTypes.SuspensionRequestRefused)
                                {
                                    newMessage = this.messageFactory.CreateEventMessagePollCompleted((int)VelveMex.GameManagement.ResponseTypes.SuspensionRequestRefused);
                                    this.session.SendMessageToAll(newMessage);
                                }
                                else
                                {
                                    // The model is saved before the status becomes Completed,
                                    // because SaveMatchModel skips completed matches. The leave
                                    // records are then cleared, and everyone is told the
                                    // suspension was allowed.
                                    this.SaveMatchModel();
                                    this.MatchStatus = MatchStatus.Completed;
                                    new MatchDataGateway().ClearLeavedMatches(this.MatchId);
                                    newMessage = this.messageFactory.CreateEventMessageSuspensionRequestAllowed();
                                    this.session.SendMessageToAll(newMessage);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (this.currentPoll != null)
                        {
                            this.currentPoll.AddResponse(documentMessage.SenderId, tempPollCode);
                            if (this.currentPoll.IsCompleted())
                            {
                                // Acts on the winning answer of the abandon poll. Each branch sets
                                // currentPollStatus, which the next timer firing uses to pick the
                                // follow-up poll. Every branch except closing restarts the timer
                                // at POLL_TIMEOUT.
                                int winningResponse = this.currentPoll.GetWinnerResponseCode();
                                switch (winningResponse)
                                {
                                    case (int)VelveMex.GameManagement.ResponseTypes.AbandonRequest:
                                        // Keep waiting for the leaver: seats stay blocked to
                                        // others, and after 60 s the three-way poll is asked again
                                        // unless the leaver has returned.
                                        this.currentPollStatus = PollManager.POLL_WAITRETURN;
                                        this.allowOtherPlayers = false;
                                        this.abandonTimer.Interval = ServerMatch.POLL_TIMEOUT;
                                        this.abandonTimer.Enabled = true;
                                        this.abandonTimer.Start();
                                        break;
                                    case (int)VelveMex.GameManagement.ResponseTypes.WaitAnother:

                                        // Allow substitutes. Every abandoned seat becomes a
                                        // substituted seat, each abandoner gets a penalty event,
                                        // and the list is emptied so later arrivals can take any
                                        // free seat.
                                        this.currentPollStatus = PollManager.POLL_ALLOWANOTHER;
                                        this.abandonTimer.Interval = ServerMatch.POLL_TIMEOUT;
                                        this.abandonTimer.Enabled = true;
                                        this.abandonTimer.Start();
                                        this.allowOtherPlayers = true;
                                        foreach (KeyValuePair<string, OnTablePosition> kvp in this.abandonedPlayers)
                                        {
                                            if (!this.substitutedPositions.Contains(kvp.Value))
                                            {
                                                this.substitutedPositions.Add(kvp.Value);
                                            }
                                            // The penalty is computed from the current table
                                            // scores, since no final score exists for the hand in
                                            // progress.
                                            penalty = ComputePenaltyForAbandon(kvp.Value);
                                            PlayerEventArgs pe = new PlayerEventArgs(kvp.Key, penalty);
                                            OnPlayerAbandonedMatch(pe);
                                        }
                                        this.abandonedPlayers.Clear();
                                        break;
                                    case (int)VelveMex.GameManagement.ResponseTypes.SuspendRequest:
                                        // Opens the seats to anyone and switches to the
                                        // wait-for-substitute state, so the next firing asks
                                        // whether to keep waiting for a substitute or to close.
                                        this.currentPollStatus = PollManager.POLL_WAITANOTHER;
                                        this.allowOtherPlayers = true;
                                        this.abandonTimer.Interval = ServerMatch.POLL_TIMEOUT;
                                        this.abandonTimer.Enabled = true;
                                        this.abandonTimer.Start();
                                        break;
                                    case (int)VelveMex.GameManagement.ResponseTypes.ShutdownMatch:
                                        // Closing ends the match at once and drops the leave
                                        // records. From the third set on, the hand in progress is
                                        // scored without a closure bonus, and the match-finished
                                        // event and completion notice are sent. Before that, no
                                        // final score is computed.
                                        this.currentPollStatus = PollManager.POLL_CLOSEMATCH;
                                        this.abandonTimer.Enabled = false;
                                        this.abandonTimer.Stop();
                                        this.MatchStatus = MatchStatus.Completed;
                                        new MatchDataGateway().ClearLeavedMatches(this.MatchId);
                                        // Example: with CurrentSet at 2 the scoring is skipped, so
                                        // each penalty is computed by ComputePenaltyForAbandon
                                        // from the running tables after it refreshes the on-table
                                        // scores.
                                        if (this.CurrentSet >= 3)
                                        {
                                            this.ComputeFinalScore(this.sideInTurn, false);
                                            allPozzettoTaken = true;
                                        }
                                        else
                                        {
                                            allPozzettoTaken = false;
                                        }
                                        foreach (KeyValuePair<string, OnTablePosition> kvp in this.abandonedPlayers)
                                        {
                                            if (!this.substitutedPositions.Contains(kvp.Value))
                                            {
                                                this.substitutedPositions.Add(kvp.Value);
                                            }
                                            // allPozzettoTaken is passed as scoresAlreadyComputed.
                                            // When true, ComputeFinalScore has just run and the
                                            // tables are used as they stand; when false, on-table
                                            // scores are rebuilt first.
                                            penalty = ComputePenaltyForAbandon(kvp.Value, allPozzettoTaken);
                                            PlayerEventArgs pe = new PlayerEventArgs(kvp.Key, penalty);
                                            OnPlayerAbandonedMatch(pe);
                                        }
                                        this.abandonedPlayers.Clear();
                                        if (this.CurrentSet >= 3)
                                        {
                                            newMessage = this.messageFactory.CreateEventMessageMatchFinished(this.nordSudScoreTable, this.estOvestScoreTable);
                                            this.session.SendMessageToAll(newMessage);
                                            MatchEventArgs me = new MatchEventArgs(this.MatchId, this.MatchName, true);
                                            this.OnMatchCompleted(me);
                                        }
                                        break;
                                    default:
                                        // Any other answer stops the abandon timer and reopens the
                                        // seats, without changing currentPollStatus.
                                        this.abandonTimer.Enabled = false;
                                        this.abandonTimer.Stop();
                                        this.allowOtherPlayers = true;
                                        break;
                                }
                                // Every completed abandon poll is announced to the session with
                                // its winning code, whichever branch ran.
                                newMessage = this.messageFactory.CreateEventMessagePollCompleted(winningResponse);
                                this.session.SendMessageToAll(newMessage);
                            }
                        }
                    }
                    break;
            }
		}
		#endregion
		#region IMatch
		/// <summary>
		/// entra nel match corrente
		/// </summary>
		public override void JoinMatch(Guid playerId, string username)
        {
            // Joins through the session; the match learns of the join from UserJoinedSession and
            // records it in OnPlayerJoinedMatch.
            this.session.JoinSession(playerId, username);
        }

		/// <summary>
		/// abbandona il match corrente
		/// </summary>
		public override void LeaveMatch(Guid playerId)
        {
            this.session.LeaveSession(playerId);
        }
        /// <summary>
        /// mescola le carte
        /// </summary>
		public override void Shuffle(Guid playerId)
        {
            // Shuffles the shared stack and announces it with an empty sender; playerId is not
            // used.
            this.PlayingCardStack.Shuffle();
            IMessage newMessage = this.messageFactory.CreateEventMessageShuffling(Guid.Empty);
            this.session.SendMessageToAll(newMessage);
            CardStackEventArgs e = new CardStackEventArgs(Guid.Empty, string.Empty);
            this.OnCardStackShuffled(e);
        }
		/// <summary>
		/// taglia le carte
		/// </summary>
		public override Card[] CutCardStack(Guid playerId)
        {
            // Cuts the shared stack and announces it with an empty sender; it always returns null.
            this.PlayingCardStack.Cut();
            IMessage newMessage = this.messageFactory.CreateEventMessageCardStackCutted(Guid.Empty);
            this.session.SendMessageToAll(newMessage);
            CardStackEventArgs e = new CardStackEventArgs(Guid.Empty, string.Empty);
            this.OnCardStackCutted(e);
            return null;
        }
		/// <summary>
		/// distribuisce le carte ai relativi banchi di gioco
		/// </summary>
		public override void DistributesCards(Guid playerId, int numOfCardsToDistribute)
        {
            // Deals into each seat with a player reference and stores Clone() of every new hand in
            // that seat's snapshot. Two-player deals two sets to Nord and Est; four-player deals
            // four sets to Nord, Ovest, Sud and Est in that order; other types deal nothing. The
            // broadcast count is the size of the last hand dealt.
            int numOfCards = 0;
            Card[] playingCards1, playingCards2, playingCards3, playingCards4;
            if (this.MatchType == MatchType.TwoPlayer)
            {
                this.PlayingCardStack.GetCardSets(out playingCards1, out playingCards2, numOfCardsToDistribute);
                if (this.NordPlayer != null)
                {
                    this.NordPlayer.PlayingCardSet = new CardSet(playingCards1);
                    numOfCards = this.NordPlayer.PlayingCardSet.ListOfPlayingCards.Count;
                    this.leavedUserCards[1] = this.NordPlayer.PlayingCardSet.Clone();
                }
                if (this.EstPlayer != null)
                {
                    this.EstPlayer.PlayingCardSet = new CardSet(playingCards2);
                    numOfCards = this.EstPlayer.PlayingCardSet.ListOfPlayingCards.Count;
                    this.leavedUserCards[2] = this.EstPlayer.PlayingCardSet.Clone();
                }
            }
            if (this.MatchType == MatchType.FourPlayer)
            {
                this.PlayingCardStack.GetCardSets(out playingCards1, out playingCards2, out playingCards3, out playingCards4, numOfCardsToDistribute);
                if (this.NordPlayer != null)
                {
                    this.NordPlayer.PlayingCardSet = new CardSet(playingCards1);
                    numOfCards = this.NordPlayer.PlayingCardSet.ListOfPlayingCards.Count;
                    this.leavedUserCards[1]=this.NordPlayer.PlayingCardSet.Clone();
                }
                if (this.OvestPlayer != null)
                {
                    this.OvestPlayer.PlayingCardSet = new CardSet(playingCards2);
                    numOfCards = this.OvestPlayer.PlayingCardSet.ListOfPlayingCards.Count;
                    this.leavedUserCards[4] = this.OvestPlayer.PlayingCardSet.Clone();
                }
                if (this.SudPlayer != null)
                {
                    this.SudPlayer.PlayingCardSet = new CardSet(playingCards3);
                    numOfCards = this.SudPlayer.PlayingCardSet.ListOfPlayingCards.Count;
                    this.leavedUserCards[3] = this.SudPlayer.PlayingCardSet.Clone();
                }
                if (this.EstPlayer != null)
                {
                    this.EstPlayer.PlayingCardSet = new CardSet(playingCards4);
                    numOfCards = this.EstPlayer.PlayingCardSet.ListOfPlayingCards.Count;
                    this.leavedUserCards[2] = this.EstPlayer.PlayingCardSet.Clone();
                }
            }
            IMessage newMessage = this.messageFactory.CreateEventMessageCardsDistributed(Guid.Empty, numOfCards);
            this.session.SendMessageToAll(newMessage);
            CardStackEventArgs e = new CardStackEventArgs(Guid.Empty, string.Empty, this.playingCardStack);
            this.OnCardStackDistributed(e);
        }
		/// <summary>
		/// crea i pozzetti
		/// </summary>
		public override void CreatesPozzetti(Guid playerId)
        {
            Card[] tempCardSet1, tempCardSet2;
            int numOfCards = 0;
            // The pozzetti take 11 and 11 cards, except in three-player matches, which get 18 on
            // top and 11 below. The event reports their sum, for example 11 + 11 = 22.
            if (this.MatchType != MatchType.ThreePlayer)
            {
                this.PlayingCardStack.GetPozzetti(out tempCardSet1, 11, out tempCardSet2, 11);
            }
            else
            {
                this.PlayingCardStack.GetPozzetti(out tempCardSet1, 18, out tempCardSet2, 11);
            }
            this.TopPozzetto = new CardSet(tempCardSet1);
            numOfCards += this.TopPozzetto.ListOfPlayingCards.Count;
            this.BottomPozzetto = new CardSet(tempCardSet2);
            numOfCards += this.BottomPozzetto.ListOfPlayingCards.Count;
            IMessage newMessage = this.messageFactory.CreateEventMessagePozzettiMaked(Guid.Empty, numOfCards);
            this.session.SendMessageToAll(newMessage);
            CardStackEventArgs e = new CardStackEventArgs(Guid.Empty, string.Empty, this.playingCardStack);
            this.OnPozzettiMaked(e);
        }
		/// <summary>
		/// prende la carta indicata dallo stack di gioco
		/// </summary>
		public override Card TakeACardFromStack(Guid playerId)
        {
            Card tempCard;
            ServerPlayer player = (ServerPlayer)this.GetPlayerById(playerId);
            // Draws for the player and allows a discard, then refreshes both the discard flag and
            // the hand snapshot, so a seat handed over right now keeps the drawn card.
            tempCard = player.TakeACardFromStack(this.PlayingCardStack);
            player.CanDiscard = true;
            this.leavedUsersCanDiscardStatus[(int)player.TablePosition] = true;
            this.leavedUserCards[(int)player.TablePosition] = player.PlayingCardSet.Clone();
            IMessage newMessage = this.messageFactory.CreateEventMessageCardTakenFromStack(player.PlayerId);
            this.session.SendMessageToAll(newMessage);
            CardStackEventArgs e = new CardStackEventArgs(player.PlayerId, player.Username);
            this.OnCardTakenFromStack(e);
            return tempCard;
        }
		/// <summary>
		/// scarta nello stack dello scarto
		/// </summary>
		public override Card DiscardCard(Guid playerId, Card card)
        {
            Card tempCard;
            ServerPlayer player = (ServerPlayer)this.GetPlayerById(playerId);
            // The card is added to the discard pile before it leaves the hand. Discarding is then
            // disabled and the hand snapshot refreshed. Finally CheckClosingCondition decides
            // whether the hand ends, a pozzetto is taken, or the turn passes.
            this.discardCardSet.AddCard(card);
            tempCard = player.DiscardCard(card);
            player.CanDiscard = false;
            this.leavedUsersCanDiscardStatus[(int)player.TablePosition] = false;
            this.leavedUserCards[(int)player.TablePosition] = player.PlayingCardSet.Clone();
            IMessage newMessage = this.messageFactory.CreateEventMessageCardDiscarded(player.PlayerId, card);
            this.session.SendMessageToAll(newMessage);
            CardEventArgs e = new CardEventArgs(player.PlayerId, player.Username, card);
            this.OnCardDiscarded(e);
            this.CheckClosingCondition(player);
            return tempCard;
        }

        /// <summary>
        /// Opens the discard pile at the start of each set with the next card from the stack,
        /// announced with an empty sender and not tied to a player.
        /// </summary>
        public void DiscardCard()
        {
            Card tempCard = this.PlayingCardStack.GetCard();
            this.discardCardSet.AddCard(tempCard);
            IMessage newMessage = this.messageFactory.CreateEventMessageCardDiscarded(Guid.Empty, tempCard);
            this.session.SendMessageToAll(newMessage);
        }
		/// <summary>
		/// controlla se una mano è chiusa
		/// </summary>
		private void CheckClosingCondition(IPlayer player)
        {
            // Runs after a discard or after laying down the last cards. A stack with 2 or fewer
            // cards ends the hand without a closure bonus. An empty hand ends it with the bonus if
            // the side already has its pozzetto; otherwise the player takes a pozzetto and plays
            // on. In every other case the turn passes.
            ServerPlayer sp = (ServerPlayer)player;
            // The stack check comes first. Example: 2 cards left after a discard ends the hand
            // even though the discarder still holds cards.
            if(this.playingCardStack.RemainingCardsCount <= 2)
            {
                this.ComputeFinalScore(sp.TablePosition, false);
                this.CheckClosingMatchConditions();
            }
            else if (sp.PlayingCardSet.ListOfPlayingCards.Count == 0)
            {
                if (this.HasTakenPozzetto(sp))
                {
                    this.ComputeFinalScore(sp.TablePosition);
                    this.CheckClosingMatchConditions();
                }
                else
                {
                    // Taking the pozzetto refills the hand. The flags are set and the snapshot
                    // refreshed right after, so a seat change keeps the new cards.
                    this.TakePozzetto(sp.PlayerId);
                    this.SetPozzettoTaken(sp);
                    this.leavedUserCards[(int)sp.TablePosition] = sp.PlayingCardSet.Clone();
                    // After a discard CanDiscard is false, so the turn passes. After laying down
                    // the last cards mid-turn it is still true, so the same player continues with
                    // the pozzetto in hand.
                    if (!sp.CanDiscard)
                    {
                        ServerPlayer nextPlayer = this.GetNextPlayerInTurn(sp);
                        sp.ChangeMatchStatus(PlayerMatchStatus.IsPlaying);
                        this.leavedUsersMatchStatus[(int)sp.TablePosition] = PlayerMatchStatus.IsPlaying;
                        this.SetPlayerInTurn(nextPlayer);
                    }
                }
            }
            else
            {
                // Ordinary end of a turn: the player returns to plain IsPlaying in both player and
                // snapshot, and the next seat in rotation is put in turn.
                ServerPlayer nextPlayer = this.GetNextPlayerInTurn(sp);
                sp.ChangeMatchStatus(PlayerMatchStatus.IsPlaying);
                this.leavedUsersMatchStatus[(int)sp.TablePosition] = PlayerMatchStatus.IsPlaying;
                this.SetPlayerInTurn(nextPlayer);
            }
        }

        private bool HasTakenPozzetto(ServerPlayer player)
        {
            // A side counts as having its pozzetto when this player holds one or the partnership
            // flag is set, so Sud can close on a pozzetto Nord took. A player with no recognized
            // seat gets false.
            bool takenPozzetto = false;
            switch (player.TablePosition)
            {
                case OnTablePosition.Nord:
                    takenPozzetto = player.HasPozzetto || this.NordSudPozzettoTaken;
                    break;
                case OnTablePosition.Sud:
                    takenPozzetto = player.HasPozzetto || this.NordSudPozzettoTaken;
                    break;
                case OnTablePosition.Est:
                    takenPozzetto = player.HasPozzetto || this.EstOvestPozzettoTaken;
                    break;
                case OnTablePosition.Ovest:
                    takenPozzetto = player.HasPozzetto || this.EstOvestPozzettoTaken;
                    break;
            }
            return takenPozzetto;
        }

        private void CheckClosingMatchConditions()
        {
            // Libera ends on score, the other set types on set count. A finished match clears
            // leave records, announces the final tables and resets the tables. Otherwise the set
            // result is announced, currentSet advances and the set is marked not started, and the
            // next set begins only when everyone is ready again.
            if (this.MatchSetType == MatchSetType.Libera)
            {
                if (this.NordSudScore >= ServerMatch.FINAL_SCORE || this.EstOvestScore >= ServerMatch.FINAL_SCORE)
                {
                    this.MatchStatus = MatchStatus.Completed;
                    new MatchDataGateway().ClearLeavedMatches(this.MatchId);
                    IMessage newMessage = this.messageFactory.CreateEventMessageMatchFinished(this.nordSudScoreTable, this.estOvestScoreTable);
                    this.session.SendMessageToAll(newMessage);
                    MatchEventArgs me = new MatchEventArgs(this.MatchId, this.MatchName);
                    this.OnMatchCompleted(me);
                    this.nordSudScoreTable.Reset();
                    this.estOvestScoreTable.Reset();
                }
                else
                {
                    IMessage newMessage = this.messageFactory.CreateEventMessageSetCompleted(this.nordSudScoreTable, this.estOvestScoreTable);
                    this.session.SendMessageToAll(newMessage);
                    SetEventArgs se = new SetEventArgs(this.MatchId, this.MatchName, this.MatchSetType, this.currentSet);
					this.OnSetCompleted(se);
                    this.currentSet++;
                    this.currentSetStarted = false;
                    this.nordSudScoreTable.Reset();
                    this.estOvestScoreTable.Reset();
                }
            }
            else
            {
                // Example: TreSet gives numberOfSets 3. Closing set 2 moves currentSet to 3;
                // closing set 3 then finds 3 >= 3 and ends the match.
                if (this.currentSet >= this.numberOfSets)
                {
                    this.MatchStatus = MatchStatus.Completed;
                    new MatchDataGateway().ClearLeavedMatches(this.MatchId);
                    IMessage newMessage = this.messageFactory.CreateEventMessageMatchFinished(this.nordSudScoreTable, this.estOvestScoreTable);
                    this.session.SendMessageToAll(newMessage);
                    MatchEventArgs me = new MatchEventArgs(this.MatchId, this.MatchName);
                    this.OnMatchCompleted(me);
                    this.nordSudScoreTable.Reset();
                    this.estOvestScoreTable.Reset();
                }
                else
                {
                    IMessage newMessage = this.messageFactory.CreateEventMessageSetCompleted(this.nordSudScoreTable, this.estOvestScoreTable);
                    this.session.SendMessageToAll(newMessage);
                    SetEventArgs se = new SetEventArgs(this.MatchId, this.MatchName, this.MatchSetType, this.currentSet);
					this.OnSetCompleted(se);
                    this.currentSet++;
                    this.currentSetStarted = false;
                    this.nordSudScoreTable.Reset();
                    this.estOvestScoreTable.Reset();
                }
            }
        }

        /// <summary>
        /// Prepares a new hand: a new stack, an empty discard pile and tables, and cleared pozzetto
        /// flags. Each seat with a player reference also gets its hand, pozzetto and discard flags,
        /// status and snapshot reset. The pozzetti are left alone here; CreatesPozzetti replaces
        /// them next in ReadyToPlay.
        /// </summary>
        private void RecreateMatchStructures()
        {
            this.firstPozzettoTaken = false;
			this.secondPozzettoTaken = false;
			this.nordSudPozzettoTaken = false;
			this.estOvestPozzettoTaken = false;
            this.PlayingCardStack = new CardStack();
            this.discardCardSet = new CardSet();
            this.nsCardSetOnTable = new Hashtable();
            this.eoCardSetOnTable = new Hashtable();
            if (this.NordPlayer != null)
            {
                // Clears the existing hand list in place, so each seated player must already hold
                // a PlayingCardSet.
                this.NordPlayer.PlayingCardSet.ListOfPlayingCards.Clear();
                this.NordPlayer.ChangeMatchStatus(PlayerMatchStatus.NotSet);
                this.NordPlayer.HasPozzetto = false;
                this.NordPlayer.CanDiscard = false;
                this.leavedUserCards[1] = new CardSet();
                this.leavedUsersPozzettoTakenStatus[1] = false;
                this.leavedUsersCanDiscardStatus[1] = false;
                this.leavedUsersMatchStatus[1] = PlayerMatchStatus.NotSet;
            }
            if (this.OvestPlayer != null)
            {
                this.OvestPlayer.PlayingCardSet.ListOfPlayingCards.Clear();
                this.OvestPlayer.ChangeMatchStatus(PlayerMatchStatus.NotSet);
                this.OvestPlayer.HasPozzetto = false;
                this.OvestPlayer.CanDiscard = false;
                this.leavedUserCards[4] = new CardSet();
                this.leavedUsersPozzettoTakenStatus[4] = false;
                this.leavedUsersCanDiscardStatus[4] = false;
                this.leavedUsersMatchStatus[4] = PlayerMatchStatus.NotSet;
            }
            if (this.SudPlayer != null)
            {
                this.SudPlayer.PlayingCardSet.ListOfPlayingCards.Clear();
                this.SudPlayer.ChangeMatchStatus(PlayerMatchStatus.NotSet);
                this.SudPlayer.HasPozzetto = false;
                this.SudPlayer.CanDiscard = false;
                this.leavedUserCards[3] = new CardSet();
                this.leavedUsersPozzettoTakenStatus[3] = false;
                this.leavedUsersCanDiscardStatus[3] = false;
                this.leavedUsersMatchStatus[3] = PlayerMatchStatus.NotSet;
            }
            if (this.EstPlayer != null)
            {
                this.EstPlayer.PlayingCardSet.ListOfPlayingCards.Clear();
                this.EstPlayer.ChangeMatchStatus(PlayerMatchStatus.NotSet);
                this.EstPlayer.HasPozzetto = false;
                this.EstPlayer.CanDiscard = false;
                this.leavedUserCards[2] = new CardSet();
                this.leavedUsersPozzettoTakenStatus[2] = false;
                this.leavedUsersCanDiscardStatus[2] = false;
                this.leavedUsersMatchStatus[2] = PlayerMatchStatus.NotSet;
            }
        }
        #region Gestione prese di pozzetto

        /// <summary>
        /// Marks the player and their partnership as having taken a pozzetto and records it in the
        /// seat snapshot, which SetPlayerInMatch and Serialize read back. A player with no
        /// recognized seat is left unchanged.
        /// </summary>
        private void SetPozzettoTaken(ServerPlayer player)
        {
            switch (player.TablePosition)
            {
                case OnTablePosition.Nord:
                    player.HasPozzetto = true;
                    this.NordSudPozzettoTaken = true;
                    this.leavedUsersPozzettoTakenStatus[1] = true;
                    break;
                case OnTablePosition.Sud:
                    player.HasPozzetto = true;
                    this.NordSudPozzettoTaken = true;
                    this.leavedUsersPozzettoTakenStatus[3] = true;
                    break;
                case OnTablePosition.Est:
                    player.HasPozzetto = true;
                    this.EstOvestPozzettoTaken = true;
                    this.leavedUsersPozzettoTakenStatus[2] = true;
                    break;
                case OnTablePosition.Ovest:
                    player.HasPozzetto = true;
                    this.EstOvestPozzettoTaken = true;
                    this.leavedUsersPozzettoTakenStatus[4] = true;
                    break;
            }
        }
        #endregion
		/// <summary>
		/// Moves the whole discard pile into the player's hand, allows a discard and refreshes the
		/// snapshots. The cards are sent to the player privately, and the event args get Clone() of
		/// the pile, both before the pile is cleared.
		/// </summary>
		public override void TakeDiscardCardSet(Guid playerId)
        {
            ServerPlayer player = (ServerPlayer)this.GetPlayerById(playerId);
            player.TakeDiscardCardSet(this.discardCardSet);
            player.CanDiscard = true;
            this.leavedUsersCanDiscardStatus[(int)player.TablePosition] = true;
            this.leavedUserCards[(int)player.TablePosition] = player.PlayingCardSet.Clone();
            IMessage newMessage = this.messageFactory.CreateEventMessageDiscardSetTaken(player.PlayerId);
            this.session.SendMessageToAll(newMessage);
            IMessage playerMessage = this.messageFactory.CreateResponseMessageTakeDiscardCardSet(newMessage, player.PlayerId, this.discardCardSet);
            player.SendMessage(playerMessage);
            CardSetEventArgs cse = new CardSetEventArgs(player.PlayerId, player.Username, this.discardCardSet.Clone());
            this.discardCardSet.ListOfPlayingCards.Clear();
            this.OnDiscardSetTaken(cse);
        }

        /// <summary>
        /// Applies the lay-down to the hand and refreshes the snapshot. The set is then stored in
        /// its side's table keyed by CardSetId: an id already there is replaced by the new version,
        /// a new id is added. An empty hand afterwards goes to CheckClosingCondition.
        /// </summary>
        public override void PullDownCardSet(Guid playerId, CardSet cardSet)
        {
            ServerPlayer player = (ServerPlayer)this.GetPlayerById(playerId);
            player.PullDownCardSet(cardSet);
            this.leavedUserCards[(int)player.TablePosition] = player.PlayingCardSet.Clone();
            if (player.TablePosition == OnTablePosition.Nord || player.TablePosition == OnTablePosition.Sud)
            {
                if (this.NSCardSetOnTable.Contains(cardSet.CardSetId))
                {
                    this.NSCardSetOnTable[cardSet.CardSetId] = cardSet;
                }
                else
                {
                    this.NSCardSetOnTable.Add(cardSet.CardSetId, cardSet);
                }
            }
            else
            {
                if (this.EOCardSetOnTable.Contains(cardSet.CardSetId))
                {
                    this.EOCardSetOnTable[cardSet.CardSetId] = cardSet;
                }
                else
                {
                    this.EOCardSetOnTable.Add(cardSet.CardSetId, cardSet);
                }
            }
            if (player.PlayingCardSet.ListOfPlayingCards.Count == 0)
            {
                this.CheckClosingCondition(player);
            }
        }
		/// <summary>
		/// prende il pozzetto mettendolo nelle cards del banco
		/// </summary>
		public override void TakePozzetto(Guid playerId)
        {
            IPlayer player = this.GetPlayerById(playerId);

            CardSetEventArgs cse = new CardSetEventArgs();
            IMessage newMessage = null;
            // A player who already holds a pozzetto cannot take another. The top one is taken
            // first and the bottom one second; once both are taken, nothing happens. The pile is
            // cleared only after the private response has been built from it.
            if (!player.HasPozzetto)
            {
                if (!this.FirstPozzettoTaken)
                {
                    player.TakePozzetto(this.topPozzetto);
                    newMessage = this.messageFactory.CreateEventMessagePozzettoTaken(player.PlayerId);
                    this.session.SendMessageToAll(newMessage);
                    this.firstPozzettoTaken = true;
                    IMessage playerMessage = this.messageFactory.CreateResponseMessageTakePozzetto(newMessage, player.PlayerId, this.topPozzetto);
                    player.SendMessage(playerMessage);
                    this.topPozzetto.ListOfPlayingCards.Clear();
                    cse = new CardSetEventArgs(player.PlayerId, player.Username);
                    this.OnPozzettoTaken(cse);
                }
                else if (!this.SecondPozzettoTaken)
                {
                    player.TakePozzetto(this.bottomPozzetto);
                    newMessage = this.messageFactory.CreateEventMessagePozzettoTaken(player.PlayerId);
                    this.session.SendMessageToAll(newMessage);
                    IMessage playerMessage = this.messageFactory.CreateResponseMessageTakePozzetto(newMessage, player.PlayerId, this.bottomPozzetto);
                    player.SendMessage(playerMessage);
                    this.bottomPozzetto.ListOfPlayingCards.Clear();
                    this.secondPozzettoTaken = true;
                    cse = new CardSetEventArgs(player.PlayerId, player.Username);
                    this.OnPozzettoTaken(cse);
                }
            }
        }
		/// <summary>
		/// imposta il turno del banco
		/// </summary>
		public override void TurnFor(Guid playerId)
        {
            // Gives the turn by player id and records the seat as sideInTurn; SetPlayerInTurn does
            // the equivalent for turn changes made inside this class.
            IPlayer player = this.GetPlayerById(playerId);
            this.sideInTurn = player.TablePosition;
            player.TurnFor();
            IMessage newMessage = messageFactory.CreateEventMessageTurnFor(playerId);
            this.session.SendMessageToAll(newMessage);
            PlayerEventArgs pe = new PlayerEventArgs(player);
            this.OnPlayerTurnedFor(pe);
        }
        /// <summary>
        /// Players without a seat are ignored. When the last needed player is ready, a set starts;
        /// the first time it also resets all scores, marks the match Started and announces it. Each
        /// set then runs a fixed order: reset structures, choose the starter, shuffle, cut, make
        /// the pozzetti, deal, send hands privately, open the discard pile, take a snapshot.
        /// </summary>
        public override void ReadyToPlay(Guid playerId)
        {
            IPlayer player = this.GetPlayerById(playerId);
            OnTablePosition op = ((ServerPlayer)player).TablePosition;
            if (op != OnTablePosition.None)
            {
                player.ReadyToPlay();
                IMessage newMessage = this.messageFactory.CreateEventMessageReadyToPlay(player.PlayerId);
                this.session.SendMessageToAll(newMessage);
                PlayerEventArgs pe = new PlayerEventArgs(player);
                this.OnPlayerReadyToPlay(pe);

                if (this.AllPlayersReadyToPlay())
                {
                    // currentSet is still 0 only before the first set. CheckClosingMatchConditions
                    // advances it after every set that does not end the match, so later sets take
                    // the else branch.
                    if (this.currentSet == 0)
                    {
                        this.currentSet = 1;
                        this.nordSudScoreTable.Reset();
                        this.nordSudScoreTable.ResetGrandTotal();
                        this.estOvestScoreTable.Reset();
                        estOvestScoreTable.ResetGrandTotal();
                        MatchEventArgs e = new MatchEventArgs(this.MatchId, this.MatchName);
                        this.MatchStatus = MatchStatus.Started;
                        this.OnMatchStarted(e);
						logger.Warn("--------------------->" + MatchStatus.ToString());
                        newMessage = this.messageFactory.CreateEventMessageMatchStarted();
                        this.session.SendMessageToAll(newMessage);
						newMessage = this.messageFactory.CreateEventMessageSetStarted(this.CurrentSet);
						this.session.SendMessageToAll(newMessage);
						SetEventArgs se = new SetEventArgs(this.MatchId, this.MatchName, this.MatchSetType, this.currentSet);
						this.OnSetStarted(se);
						this.currentSetStarted = true;
                        this.RecreateMatchStructures();
                        this.SetNextPlayerWhoStartSet();
                        // NordPlayer and EstPlayer are used directly. AllPlayersReadyToPlay only
                        // returns true when both seats are occupied, which holds for both two- and
                        // four-player matches.
                        Shuffle(this.NordPlayer.PlayerId);
                        CutCardStack(this.EstPlayer.PlayerId);
                        CreatesPozzetti(this.EstPlayer.PlayerId);
                        DistributesCards(this.NordPlayer.PlayerId, ServerMatch.NUMBER_OF_CARDS);
                        IMessage distributeMessage = this.messageFactory.CreateCommandMessageDistributeCards(this.NordPlayer.PlayerId);
                        if (this.NordPlayer != null)
                        {
                            IMessage messageToSend = this.messageFactory.CreateResponseMessageDistributeCards(distributeMessage, this.NordPlayer.PlayerId, this.NordPlayer.PlayingCardSet);
                            this.NordPlayer.SendMessage(messageToSend);
                        }
                        if (this.EstPlayer != null)
                        {
                            IMessage messageToSend = this.messageFactory.CreateResponseMessageDistributeCards(distributeMessage, this.EstPlayer.PlayerId, this.EstPlayer.PlayingCardSet);
                            this.EstPlayer.SendMessage(messageToSend);
                        }
                        if (this.SudPlayer != null)
                        {
                            IMessage messageToSend = this.messageFactory.CreateResponseMessageDistributeCards(distributeMessage, this.SudPlayer.PlayerId, this.SudPlayer.PlayingCardSet);
                            this.SudPlayer.SendMessage(messageToSend);
                        }
                        if (this.OvestPlayer != null)
                        {
                            IMessage messageToSend = this.messageFactory.CreateResponseMessageDistributeCards(distributeMessage, this.OvestPlayer.PlayerId, this.OvestPlayer.PlayingCardSet);
                            this.OvestPlayer.SendMessage(messageToSend);
                        }
                        // The pozzetti are taken from the stack before the deal, and the first
                        // discard after it, so every seat is dealt from what remains after the
                        // pozzetti.
                        this.DiscardCard();
                    }
                    else
                    {
						newMessage = this.messageFactory.CreateEventMessageSetStarted(this.CurrentSet);
						this.session.SendMessageToAll(newMessage);
						SetEventArgs se = new SetEventArgs(this.MatchId, this.MatchName, this.MatchSetType, this.currentSet);
						this.OnSetStarted(se);
						this.currentSetStarted = true;
                        this.RecreateMatchStructures();
                        this.SetNextPlayerWhoStartSet();
                        Shuffle(this.NordPlayer.PlayerId);
                        CutCardStack(this.EstPlayer.PlayerId);
                        CreatesPozzetti(this.EstPlayer.PlayerId);
                        DistributesCards(this.NordPlayer.PlayerId, ServerMatch.NUMBER_OF_CARDS);
                        IMessage distributeMessage = this.messageFactory.CreateCommandMessageDistributeCards(this.NordPlayer.PlayerId);
                        if (this.NordPlayer != null)
                        {
                            IMessage messageToSend = this.messageFactory.CreateResponseMessageDistributeCards(distributeMessage, this.NordPlayer.PlayerId, this.NordPlayer.PlayingCardSet);
                            this.NordPlayer.SendMessage(messageToSend);
                        }
                        if (this.EstPlayer != null)
                        {
                            IMessage messageToSend = this.messageFactory.CreateResponseMessageDistributeCards(distributeMessage, this.EstPlayer.PlayerId, this.EstPlayer.PlayingCardSet);
                            this.EstPlayer.SendMessage(messageToSend);
                        }
                        if (this.SudPlayer != null)
                        {
                            IMessage messageToSend = this.messageFactory.CreateResponseMessageDistributeCards(distributeMessage, this.SudPlayer.PlayerId, this.SudPlayer.PlayingCardSet);
                            this.SudPlayer.SendMessage(messageToSend);
                        }
                        if (this.OvestPlayer != null)
                        {
                            IMessage messageToSend = this.messageFactory.CreateResponseMessageDistributeCards(distributeMessage, this.OvestPlayer.PlayerId, this.OvestPlayer.PlayingCardSet);
                            this.OvestPlayer.SendMessage(messageToSend);
                        }
                        this.DiscardCard();
                    }
                    this.UpdateMatchSteps();
                }
            }
        }
        /// <summary>
        /// Controlla che tutti i giocatori siano pronti per giocare.
        /// </summary>
        private bool AllPlayersReadyToPlay()
        {
            // Only TwoPlayer (Nord and Est) and FourPlayer (all four seats) can become ready, and
            // every seat must be occupied and its player ready. Any other type, NotSpecified
            // included, returns false.
            bool result = false;
            if (this.MatchType != MatchType.NotSpecified)
            {
                if (this.MatchType == MatchType.TwoPlayer)
                {
                    if (this.IsPositionOccupied(OnTablePosition.Nord) && this.IsPositionOccupied(OnTablePosition.Est) && this.NordPlayer.IsReadyToPlay && this.EstPlayer.IsReadyToPlay)
                    {
                        result = true;
                    }
                }
                else if (this.MatchType == MatchType.FourPlayer)
                {
                    if (this.IsPositionOccupied(OnTablePosition.Nord) && this.IsPositionOccupied(OnTablePosition.Est) && this.IsPositionOccupied(OnTablePosition.Sud) && this.IsPositionOccupied(OnTablePosition.Ovest) && this.NordPlayer.IsReadyToPlay && this.EstPlayer.IsReadyToPlay && this.SudPlayer.IsReadyToPlay && this.OvestPlayer.IsReadyToPlay)
                    {
                        result = true;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// restituisce il giocatore che ha il compito di iniziare la partita, gioca random
        /// </summary>
        private ServerPlayer GetRandomFirst(int numberOfPlayers)
        {
            // A count of 2 picks among Nord and Est; any other count picks among Nord, Est, Ovest
            // and Sud. Example: Next(2) + 1 yields 1 or 2, so Nord or Est.
            int playerCount = 0;
            if (numberOfPlayers == 2) 
            {
				playerCount = 2; 
            }
			else
			{
				playerCount = 4; 
			}
				
            int randNum = 0;
            Random r = new Random();
                randNum =  r.Next(playerCount) + 1;
            
            switch (randNum)
            {
                case 1:
                        return NordPlayer;
                case 2:
                        return EstPlayer;
                case 3:
                        return OvestPlayer;
                default:
                        return SudPlayer;
                	
				
            }
        }
        /// <summary>
        /// imposta il giocatore successivo di turno
        /// </summary>
        private void SetNextPlayerWhoStartSet()
        {
            // The first set's starter is chosen at random. Each later set moves one seat in the
            // order Nord, Est, Sud, Ovest, Nord with four players, and alternates Nord and Est
            // with two. Example: Sud started set 2, so Ovest starts set 3.
            if (this.MatchType == MatchType.FourPlayer)
            {
                if (this.playerWhoStartSet == null)
                {
                    this.playerWhoStartSet = this.GetRandomFirst(4); 
                }
                else
                {
                    OnTablePosition op = this.playerWhoStartSet.TablePosition;
                    switch (op)
                    {
                        case OnTablePosition.Nord:
                            this.playerWhoStartSet = this.EstPlayer;
                            break;
                        case OnTablePosition.Ovest:
                            this.playerWhoStartSet = this.NordPlayer;
                            break;
                        case OnTablePosition.Sud:
                            this.playerWhoStartSet = this.OvestPlayer;
                            break;
                        case OnTablePosition.Est:
                            this.playerWhoStartSet = this.SudPlayer;
                            break;
                        default:
                            this.playerWhoStartSet = this.EstPlayer;
                            break;
                    }
                }
            }
            else if (this.MatchType == MatchType.TwoPlayer)
            {
				
                if (this.playerWhoStartSet == null) { this.playerWhoStartSet = this.GetRandomFirst(2); }
                else
                {
                    switch (this.playerWhoStartSet.TablePosition)
                    {
                        case OnTablePosition.Nord:
                            this.playerWhoStartSet = this.EstPlayer;
                            break;
                        case OnTablePosition.Est:
                            this.playerWhoStartSet = this.NordPlayer;
                            break;
                        default:
                            this.playerWhoStartSet = this.EstPlayer;
                            break;
                    }
                }
            }
            this.SetPlayerInTurn(this.playerWhoStartSet);
        }
        /// <summary>
        /// restituisce il giocatore successivo nella posizione indicata al metodo
        /// </summary>
        private ServerPlayer GetNextPlayerInTurn(ServerPlayer player)
        {
            // Uses the same rotation as the starter: Nord → Est → Sud → Ovest → Nord, or Nord ↔
            // Est with two players. A player with no recognized seat hands over to Est. It also
            // updates sideInTurn, and returns null for any other match type.
            ServerPlayer p = null;
            if (this.MatchType == MatchType.FourPlayer)
            {
                switch (player.TablePosition)
                {
                    case OnTablePosition.Nord:
                        this.sideInTurn = OnTablePosition.Est;
                        p = this.EstPlayer;
                        break;
                    case OnTablePosition.Ovest:
                        this.sideInTurn = OnTablePosition.Nord;
                        p = this.NordPlayer;
                        break;
                    case OnTablePosition.Sud:
                        this.sideInTurn = OnTablePosition.Ovest;
                        p = this.OvestPlayer;
                        break;

                    case OnTablePosition.Est:
                        this.sideInTurn = OnTablePosition.Sud;
                        p = this.SudPlayer;
                        break;
                    default:
                        this.sideInTurn = OnTablePosition.Est;
                        p = this.EstPlayer;
                        break;
                }
            }
            else if (this.MatchType == MatchType.TwoPlayer)
            {
                switch (player.TablePosition)
                {
                    case OnTablePosition.Nord:
                        this.sideInTurn = OnTablePosition.Est;
                        p = this.EstPlayer;
                        break;
                    case OnTablePosition.Est:
                        this.sideInTurn = OnTablePosition.Nord;
                        p = this.NordPlayer;
                        break;
                    default:
                        this.sideInTurn = OnTablePosition.Est;
                        p = this.EstPlayer;
                        break;
                }
            }
            return p;
        }
        /// <summary>
        /// imposta il giocatore indicato di turno per dare e invia un messaggio ai partecipanti
        /// </summary>
        private void SetPlayerInTurn(ServerPlayer player)
        {
            // Records the turn on the player, in the seat snapshot and in sideInTurn, so a
            // restored or substituted seat resumes in turn, then announces it to everyone.
            player.ChangeMatchStatus(PlayerMatchStatus.IsPlayingInTurn);
            this.leavedUsersMatchStatus[(int)player.TablePosition] = PlayerMatchStatus.IsPlayingInTurn;
            this.sideInTurn = player.TablePosition;
            IMessage newMessage = this.messageFactory.CreateEventMessageTurnFor(player.PlayerId);
            this.session.SendMessageToAll(newMessage);
            PlayerEventArgs pe = new PlayerEventArgs(player.PlayerId, player.Username);
            this.OnPlayerTurnedFor(pe);
        }
        /// <summary>
        /// modifica lo stato del giocatore indicato
        /// </summary>
        public override void ChangeStatus(Guid playerId, PlayerPersonalStatus status)
        {
            IPlayer player = this.GetPlayerById(playerId);
            player.ChangeStatus(status);
            IMessage newMessage = this.messageFactory.CreateEventMessagePlayerChangedStatus(player.PlayerId, Convert.ToInt32(status));
            this.session.SendMessageToAll(newMessage);
            PlayerEventArgs pe = new PlayerEventArgs(player);
            this.OnPlayerChangedStatus(pe);
        }
        /// <summary>
        /// imostar lo stato del giocatore indicato come osservatore della partita
        /// </summary>
        public override void ObserveMatch(Guid playerId)
        {
            // The player is made an observer and loses their seat even when observers are not
            // allowed; only the counter and the announcement depend on AllowObservers.
            ServerPlayer player = (ServerPlayer)this.GetPlayerById(playerId);
            player.ChangeMatchStatus(PlayerMatchStatus.IsObserving);
            player.TablePosition = OnTablePosition.None;
            if (this.AllowObservers)
            {
                this.numOfObservers++;
                IMessage newMessage = this.messageFactory.CreateEventMessagePlayerObservingMatch(player.PlayerId);
                this.session.SendMessageToAll(newMessage);
                PlayerEventArgs pe = new PlayerEventArgs(player);
                this.OnPlayerObservingMatch(pe);
            }
        }

        public override void SetPlayerPosition(Guid playerId, OnTablePosition position)
        {
            // A free seat in a match that is not completed is taken; otherwise the player becomes
            // an observer. This overload does not consult allowOtherPlayers or abandonedPlayers.
            if (!this.IsPositionOccupied(position) && MatchStatus != MatchStatus.Completed)
            {
                ServerPlayer player = (ServerPlayer)GetPlayerById(playerId);
                player.SetPosition(position);
                player.ChangeMatchStatus(PlayerMatchStatus.HasSetPosition);
                this.SetPlayerInMatch(player, position);
                this.numOfPlayers++;
                IMessage newMessage = messageFactory.CreateEventMessagePlayerPositionSet(player.PlayerId, Convert.ToInt32(position));
                this.session.SendMessageToAll(newMessage);
                IMessage newMessage2 = this.messageFactory.CreateEventMessagePlayerPositionSet(player.PlayerId, Convert.ToInt32(position), this.MatchId, false);
                newMessage2.ContainerId = this.ParentMatchChannel.MatchChannelId;
                this.ParentMatchChannel.SendMessageToAll(newMessage2);
                PlayerEventArgs pe = new PlayerEventArgs(player);
                this.OnPlayerSetPosition(pe);
            }
            else
            {
                ObserveMatch(playerId);
            }
        }

        /// <summary>
        /// Decides seating under the abandon rules. With allowOtherPlayers false, only a listed
        /// abandoner returning to the exact seat they left is accepted, and that removes their
        /// leave records. With it true, anyone may sit. result is true only when the seat is
        /// actually taken.
        /// </summary>
        public void SetPlayerPosition(Guid playerId, OnTablePosition position, out bool result)
        {
            result = false;
            ServerPlayer player = (ServerPlayer)GetPlayerById(playerId);
            bool allowPlayer = false;
            if (!this.allowOtherPlayers)
            {
                string username = player.Username.ToLower();
                if (this.abandonedPlayers.ContainsKey(username))
                {
                    // Example: a user recorded as leaving Nord who asks for Nord again is
                    // accepted, even with different letter case in the username; asking for Est is
                    // refused and they become an observer.
                    allowPlayer = this.abandonedPlayers[username] == position;
                }
                if (allowPlayer)
                {
                    this.abandonedPlayers.Remove(username);
                    new MatchDataGateway().ClearLeavedMatch(player.Username);
                    if (player.Role == UserRole.Admin)
                    {
                        PlayerDataGateway.RemoveGuestAbbandon(player.Username);
                    }
                    // When the last abandoner is back, the abandon timer is stopped and the open
                    // poll dropped.
                    if (this.abandonedPlayers.Count <= 0)
                    {
                        this.abandonTimer.Enabled = false;
                        this.abandonTimer.Stop();
                        this.currentPoll = null;
                    }
                }
            }
            else
            {
                allowPlayer = true;
            }
            if (!this.IsPositionOccupied(position) && MatchStatus != MatchStatus.Completed)
            {
                if (allowPlayer)
                {
                    player.SetPosition(position);
                    player.ChangeMatchStatus(PlayerMatchStatus.HasSetPosition);
                    this.SetPlayerInMatch(player, position);
                    this.numOfPlayers++;
                    IMessage newMessage = this.messageFactory.CreateEventMessagePlayerPositionSet(player.PlayerId, Convert.ToInt32(position));
                    this.session.SendMessageToAll(newMessage);
                    IMessage newMessage2 = this.messageFactory.CreateEventMessagePlayerPositionSet(player.PlayerId, Convert.ToInt32(position), this.MatchId, false);
                    newMessage2.ContainerId = this.ParentMatchChannel.MatchChannelId;
                    this.ParentMatchChannel.SendMessageToAll(newMessage2);
                    PlayerEventArgs pe = new PlayerEventArgs(player);
                    this.OnPlayerSetPosition(pe);
                    result = true;
                }
                else
                {
                    ObserveMatch(playerId);
                }
            }
            else
            {
                ObserveMatch(playerId);
            }
        }


        /// <summary>
        /// imposta il match set type
        /// </summary>
        public void SetMatchSetType(MatchSetType matchSetType)
        {
            // Maps the set type to a set count: UnSet 1, DueSet 2, TreSet 3, QuattroSet 4,
            // CinqueSet 5. Any other type gets 0; CheckClosingMatchConditions ends Libera matches
            // by score instead of by count.
            this.MatchSetType = matchSetType;
            if (this.MatchSetType == Types.MatchSetType.UnSet)
            {
                this.numberOfSets = 1;
            }
            else if (this.MatchSetType == Types.MatchSetType.DueSet)
            {
                this.numberOfSets = 2;
            }
            else if (this.MatchSetType == Types.MatchSetType.TreSet)
            {
                this.numberOfSets = 3;
            }
            else if (this.MatchSetType == Types.MatchSetType.QuattroSet)
            {
                this.numberOfSets = 4;
            }
            else if (this.MatchSetType == Types.MatchSetType.CinqueSet)
            {
                this.numberOfSets = 5;
            }
            else
            {
                this.numberOfSets = 0;

            }
        }
        /// <summary>
        /// imposta il giocatore indicato di turno nella posizione indicata
        /// </summary>
        private void SetPlayerInMatch(IPlayer player, OnTablePosition position)
        {
            // Seats the player and clears the empty-seat flag. Discard, pozzetto and match status
            // are restored from the seat snapshot, so a returning or substitute player resumes
            // with the state left behind. For a never-used seat these are false, false and NotSet.
            this.leavedUsers[(int)position] = false;
            this.leavedUsernames[(int)position] = player.Username;
            switch (position)
            {
                case OnTablePosition.Nord:
                    this.NordPlayer = (ServerPlayer)player;
                    this.NordPlayer.SetPosition(position);
                    this.NordPlayer.CanDiscard = this.leavedUsersCanDiscardStatus[(int)position];
                    this.NordPlayer.HasPozzetto = this.leavedUsersPozzettoTakenStatus[(int)position];
                    this.NordPlayer.ChangeMatchStatus(this.leavedUsersMatchStatus[(int)position]);
                    break;
                case OnTablePosition.Ovest:
                    this.OvestPlayer = (ServerPlayer)player;
                    this.OvestPlayer.SetPosition(position);
                    this.OvestPlayer.CanDiscard = this.leavedUsersCanDiscardStatus[(int)position];
                    this.OvestPlayer.HasPozzetto = this.leavedUsersPozzettoTakenStatus[(int)position];
                    this.OvestPlayer.ChangeMatchStatus(this.leavedUsersMatchStatus[(int)position]);
                    break;
                case OnTablePosition.Sud:
                    this.SudPlayer = (ServerPlayer)player;
                    this.SudPlayer.SetPosition(position);
                    this.SudPlayer.CanDiscard = this.leavedUsersCanDiscardStatus[(int)position];
                    this.SudPlayer.HasPozzetto = this.leavedUsersPozzettoTakenStatus[(int)position];
                    this.SudPlayer.ChangeMatchStatus(this.leavedUsersMatchStatus[(int)position]);
                    break;
                case OnTablePosition.Est:
                    this.EstPlayer = (ServerPlayer)player;
                    this.EstPlayer.SetPosition(position);
                    this.EstPlayer.CanDiscard = this.leavedUsersCanDiscardStatus[(int)position];
                    this.EstPlayer.HasPozzetto = this.leavedUsersPozzettoTakenStatus[(int)position];
                    this.EstPlayer.ChangeMatchStatus(this.leavedUsersMatchStatus[(int)position]);
                    break;
            }
            // A full table (seat count equal to (int)MatchType) cancels any pending abandon timer
            // and poll.
            if (this.NumberOfPlayers == (int)this.MatchType)
            {
                this.abandonTimer.Enabled = false;
                this.abandonTimer.Stop();
                this.currentPoll = null;
            }
        }
		/// <summary>
		/// calcola il punteggio delle carte sul tavolo
		/// </summary>
		private void ComputeCardsOnTableScore()
        {
            // Recomputes each side's on-table score from scratch by summing the Score of every set
            // on that side.
            this.nordSudScoreTable.CardsOnTableScore = 0;
            foreach (CardSet tempCardSet in this.NSCardSetOnTable.Values)
            {
                this.nordSudScoreTable.CardsOnTableScore += tempCardSet.Score;
            }
            this.estOvestScoreTable.CardsOnTableScore = 0;
            foreach (CardSet tempCardSet in this.EOCardSetOnTable.Values)
            {
                this.estOvestScoreTable.CardsOnTableScore += tempCardSet.Score;
            }
        }
        /// <summary>
        /// calcola il punteggio finale
        /// </summary>
        private void ComputeFinalScore(OnTablePosition closingPlayer)
        {
            // A hand closed by a player is scored with the closure bonus.
            this.ComputeFinalScore(closingPlayer, true);
        }

        /// <summary>
        /// Scores a finished hand. With the bonus, the closing side receives it and only the other
        /// side can be penalized for lacking its pozzetto. Without it, each side lacking its
        /// pozzetto is penalized. Cards left in hand are then scored per side, grand totals
        /// updated, and tournament victory points shared.
        /// </summary>
        private void ComputeFinalScore(OnTablePosition closingPlayer, bool assignClosureBonus)
        {
            this.ComputeCardsOnTableScore();
            if (assignClosureBonus)
            {
                if (closingPlayer == OnTablePosition.Nord || closingPlayer == OnTablePosition.Sud)
                {
                    this.nordSudScoreTable.SetClosureBonus();
                }
                else
                {
                    this.estOvestScoreTable.SetClosureBonus();
                }
                if (closingPlayer == OnTablePosition.Nord || closingPlayer == OnTablePosition.Sud)
                {
                    if (!this.estOvestPozzettoTaken)
                    {
                        this.estOvestScoreTable.SetPozzettoPenalty();
                    }
                }
                else
                {
                    if (!this.nordSudPozzettoTaken)
                    {
                        this.nordSudScoreTable.SetPozzettoPenalty();
                    }
                }
            }
            else
            {
                if (!this.estOvestPozzettoTaken)
                {
                    this.estOvestScoreTable.SetPozzettoPenalty();
                }
                if (!this.nordSudPozzettoTaken)
                {
                    this.nordSudScoreTable.SetPozzettoPenalty();
                }
            }
            // Hand scores are rebuilt from zero each time, adding only players with a seat
            // reference who still hold cards.
            this.nordSudScoreTable.CardsInHandScore = 0;
            if (this.NordPlayer != null && this.NordPlayer.PlayingCardSet.NumberOfCards > 0)
            {
                this.nordSudScoreTable.CardsInHandScore += VelveMex.GameManagement.RuleEngine.ApplicatedRule.GetScore(this.NordPlayer.PlayingCardSet, false);
            }
            if (this.SudPlayer != null && this.SudPlayer.PlayingCardSet.NumberOfCards > 0)
            {
                this.nordSudScoreTable.CardsInHandScore += VelveMex.GameManagement.RuleEngine.ApplicatedRule.GetScore(this.SudPlayer.PlayingCardSet, false);
            }
            this.estOvestScoreTable.CardsInHandScore = 0;
            if (this.EstPlayer != null && this.EstPlayer.PlayingCardSet.NumberOfCards > 0)
            {
                this.estOvestScoreTable.CardsInHandScore += VelveMex.GameManagement.RuleEngine.ApplicatedRule.GetScore(this.EstPlayer.PlayingCardSet, false);
            }
            if (this.OvestPlayer != null && this.OvestPlayer.PlayingCardSet.NumberOfCards > 0)
            {
                this.estOvestScoreTable.CardsInHandScore += VelveMex.GameManagement.RuleEngine.ApplicatedRule.GetScore(this.OvestPlayer.PlayingCardSet, false);
            }
            this.nordSudScoreTable.UpdateGrandTotal();
            this.estOvestScoreTable.UpdateGrandTotal();
            int vp = 0;
            int dp = 0;
            this.nordSudScoreTable.VictorPoint = 0;
            this.estOvestScoreTable.VictorPoint = 0;
			// In tournaments the score gap picks vp from the tournament table; the leader gets vp
			// and the other side 20 - vp. A tie falls to the else branch, so Est-Ovest gets vp.
			// Example: 1800 against 1500 gives dp 300; if that maps to 14, Nord-Sud gets 14 and
			// Est-Ovest 6.
			if(this.torneoID >0)
			{
				dp = System.Math.Abs(nordSudScoreTable.GrandTotal - estOvestScoreTable.GrandTotal);
				vp = BurracowebTorneoObjects.Sfida.GetVPByTorneoID(torneoID, dp);
				if (nordSudScoreTable.GrandTotal > estOvestScoreTable.GrandTotal)
				{
					nordSudScoreTable.VictorPoint = vp; 
					estOvestScoreTable.VictorPoint = 20 - vp;
				}else
				{
					estOvestScoreTable.VictorPoint = vp; 
					nordSudScoreTable.VictorPoint = 20 - vp;		
				}
				UpdatePunteggioSfida();
			}

        }

		/// <summary>
		/// cambiamenti del punteggio delle sfide di tipo Torneo
		/// </summary>
		private void UpdatePunteggioSfida()
		{
			// Writes a played match into the tournament. It finds which couple sat Nord-Sud by
			// comparing couple 1's usernames with the Nord and Sud seat names, then stores both
			// results and victory points the right way round. It marks the challenge played,
			// updates both couples' standing rows for the round, and asks the channel to refresh
			// tournament stats.
			int vp1 = 0;
			int vp2 = 0;

			//aggiorno il punteggio delle sfide
			BurracowebTorneoObjects.Sfida s;
			s = BurracowebTorneoObjects.Sfida.GetItem(this.sfidaID);
			BurracowebTorneoObjects.Coppia c = BurracowebTorneoObjects.Coppia.GetCoppiaCognomiClass(this.torneoID ,s.Coppia1Numero)[0];
			// Seat usernames stay in leavedUsernames after a player leaves, so the match still
			// works when Nord or Sud has gone; both sides are lower-cased before comparing.
			string nord = this.leavedUsernames[1].ToLower(), sud = this.leavedUsernames[3].ToLower();
			if (c.UsernameI.ToLower() == nord || c.UsernameI.ToLower() == sud || c.UsernameII.ToLower() == nord || c.UsernameII.ToLower() == sud)
			{
				s.Coppia1Risultato = this.nordSudScoreTable.GrandTotal;
				s.Coppia2Risultato = this.estOvestScoreTable.GrandTotal;
				vp1 = this.nordSudScoreTable.VictorPoint;
				vp2 = this.estOvestScoreTable.VictorPoint;
			}
			else
			{
				s.Coppia2Risultato = this.nordSudScoreTable.GrandTotal;
				s.Coppia1Risultato = this.estOvestScoreTable.GrandTotal;
				vp2 = this.nordSudScoreTable.VictorPoint;
				vp1 = this.estOvestScoreTable.VictorPoint;
			}

			s.Stato = BurracowebTorneoObjects.Sfida.SfidaStato.Giocata;
			s.Update();
			BurracowebTorneoObjects.ClassificaPosizione cc = new BurracowebTorneoObjects.ClassificaPosizione();
			cc = BurracowebTorneoObjects.ClassificaPosizione.GetItem(this.torneoID, s.Turno,s.Coppia1Numero);
			cc.Girone = s.Girone;
			cc.CoppiaID = s.Coppia1Numero;
			cc.Risultato = s.Coppia1Risultato;
			cc.Punteggio = vp1;
			cc.TorneoID = s.TorneoID;
			cc.TurnoID = s.Turno;
			// PartiteGiocate is set to the round number of the challenge.
			cc.PartiteGiocate = s.Turno;
			cc.Update();
			 cc = new BurracowebTorneoObjects.ClassificaPosizione();
			cc = BurracowebTorneoObjects.ClassificaPosizione.GetItem(this.torneoID, s.Turno,s.Coppia2Numero);
			cc.Girone = s.Girone;
			cc.CoppiaID = s.Coppia2Numero;
			cc.Risultato = s.Coppia2Risultato;
			cc.Punteggio = vp2;
			cc.TorneoID = s.TorneoID;
			cc.TurnoID = s.Turno;
			cc.PartiteGiocate = s.Turno;
			cc.Update();
			ServerMatchChannel smc= (ServerMatchChannel)this.parentMatchChannel;
			smc.UpdateTorneoStats(this.torneoID,s.Turno);
		}
		/// <summary>
		/// aggiorna le statistiche del torneo
		/// </summary>
		private void UpdateTorneoStats(int turno)
		{
			//ottengo le posizioni canonicamente
			DataTable dt = BurracowebTorneoObjects.TorneoClassifica.GetDTClassifica(this.torneoID);
			StringBuilder sb = new StringBuilder();
			DataRow dr;
			for(int i = 0; i < dt.Rows.Count;i+=1)
			{
				dr = dt.Rows[i];
				sb.AppendFormat("<score coppia=\"{0}\" pg=\"{1}\" vp=\"{2}\" risultato=\"{3}\" girone=\"{4}\" />",dr["usernameI"]+"-"+dr["usernameII"] ,turno , dr["vp"], dr["risultato"],dr["girone"]);
			}
			string data = emacoo.ZipLib.GetCompressedString(sb.ToString());
			ServerMatchChannel smc= (ServerMatchChannel)this.parentMatchChannel;
			Message msg= new Message(MessageTypes.Event, (int)GameProtocolMessageCodes.UpdateTorneoStats);
			msg.Body=data;
			smc.SendMessageToAll(msg);
			
			//aggiorno lo stato del turno
			if(Turno.IsCompleted(turno,this.torneoID))
			{
				BurracowebTorneoObjects.Turno t = Turno.GetItem(turno,this.torneoID);
				t.TurnoConcluso = BurracowebTorneoObjects.Turno.TurnoStato.Concluso;
				t.Update();
				BurracowebTorneoObjects.Torneo.IsCompleted(this.torneoID);
			}
		}
		/// <summary>
		/// controlla se l'incontro per il torneo è terminato
		/// </summary>
		private void CheckLastTurn()
		{
			// Applies only to tournaments. Once the tournament timer has set lastTurn, every
			// discard is counted, and the sixth ends the match with a final score without closure
			// bonus. Example: discards 1 to 5 only count; discard 6 gives 6 >= 6 and the match is
			// finished and announced.
			if(torneoID>0)
			{
				if(lastTurn)
				{
			    playedCount += 1;
				if(playedCount>=ServerMatch.LASTTURNNUMBERFOURPLAYERS)
				{
					//ultimo turno concluso
					this.ComputeFinalScore(this.sideInTurn, false);
					IMessage newMessage = this.messageFactory.CreateEventMessageMatchFinished(this.nordSudScoreTable, this.estOvestScoreTable);
					this.session.SendMessageToAll(newMessage);
					this.MatchStatus = MatchStatus.Completed;
					MatchEventArgs me = new MatchEventArgs(this.MatchId, this.MatchName, true);
					this.OnMatchCompleted(me);
				}
				}
			}
		}
        /// <summary>
        /// verifica se la posizione indicata è occupata
        /// </summary>
        private bool IsPositionOccupied(OnTablePosition position)
        {
            // Indexes leavedUsers by (int)position; true there means empty, hence the negation.
            bool result = !this.leavedUsers[(int)position];
            return result;
        }

        /// <summary>
        /// Three choices for the first abandon poll, keyed by the PollManager wait,
        /// allow-substitute and close constants.
        /// </summary>
        private SortedList<int, string> CreateAllowedResponsesForAbandon()
        {
            SortedList<int, string> responses = new SortedList<int, string>();
            responses.Add(PollManager.POLL_WAITRETURN, "Attendi il giocatore");
            responses.Add(PollManager.POLL_ALLOWANOTHER, "Consenti subentro");
            responses.Add(PollManager.POLL_CLOSEMATCH, "Chiudi la partita");
            return responses;
        }

        /// <summary>
        /// Two choices for the follow-up poll once substitutes are awaited: keep waiting for one,
        /// or close the match.
        /// </summary>
        private SortedList<int, string> CreateAllowedResponsesForWaitAnother()
        {
            SortedList<int, string> responses = new SortedList<int, string>();
            responses.Add(PollManager.POLL_WAITANOTHER, "Attendi un subentro");
            responses.Add(PollManager.POLL_CLOSEMATCH, "Chiudi la partita");
            return responses;
        }


        /// <summary>
        /// Two choices for an early-abandon vote, keyed by the ResponseTypes codes that
        /// ProcessDocumentMessage routes to the early-abandon poll.
        /// </summary>
        private SortedList<int, string> CreateAllowedResponsesForAbandonRequest()
        {
            SortedList<int, string> responses = new SortedList<int, string>();
            responses.Add((int)ResponseTypes.AbandonConfirmedRequest, "Consenti abbandono");
            responses.Add((int)ResponseTypes.AbandonRequestRefused, "Rifiuta abbandono");
            return responses;
        }

        private SortedList<int, string> CreateAllowedResponsesForSuspensionRequest()
        {
            SortedList<int, string> responses = new SortedList<int, string>();
            responses.Add((int)ResponseTypes.SuspensionConfirmedRequest, "Consenti sospensione");
            responses.Add((int)ResponseTypes.SuspensionRequestRefused, "Rifiuta sospensione");
            return responses;
        }

        /// <summary>
        /// True only while the status is Started; a restored match reports whatever status
        /// Deserialize read.
        /// </summary>
        public override bool HasStarted()
        {
            return this.matchStatus == MatchStatus.Started;
        }

        public override bool IsAborted()
        {
            return this.matchStatus == MatchStatus.Aborted;
        }

        public override bool IsCompleted()
        {
            return this.matchStatus == MatchStatus.Completed;
        }

        public override bool IsSuspended()
        {
            return this.matchStatus == MatchStatus.Suspended;
        }

        private void UpdateMatchSteps()
        {
            // Serializes the full state and stores it compressed, one entry per call, in
            // MatchSteps.
            string matchData = this.Serialize();
            this.MatchSteps.Add(emacoo.ZipLib.GetCompressedString(matchData));
        }

        /// <summary>
        /// Persists only a match in play; Created, WaitForStart and Completed are skipped. The
        /// first save creates the record and keeps the returned id, and later saves update it.
        /// Usernames come from seat slots 1 to (int)MatchType, for example Nord and Est in a
        /// two-player match. Errors are logged and rethrown.
        /// </summary>
        public override void SaveMatchModel()
        {
            try
            {
                if (this.MatchStatus != MatchStatus.Created && this.MatchStatus != MatchStatus.WaitForStart && this.MatchStatus != MatchStatus.Completed)
                {
                    int numOfPlayers = (int)this.MatchType;
                    string[] userNames = new string[numOfPlayers];
                    MatchDataGateway gw = new MatchDataGateway();
                    for (int i = 0; i < userNames.Length; i++)
                    {
                        userNames[i] = this.leavedUsernames[i + 1];
                    }
                    string serializedData = this.Serialize();
                    if (this.matchID == 0)
                    {
                        this.matchID = gw.CreateMatch(userNames, serializedData, DateTime.Now, this.MatchStatus, this.MatchType, this.MatchSetType, this.MatchName);
                    }
                    else
                    {
                        gw.UpdateMatch(this.matchID, userNames, serializedData, DateTime.Now, this.MatchStatus);
                    }
                }
            }
            catch (Exception err)
            {
                this.logger.Error(err);
                throw;
            }
        }

        /// <summary>
        /// Loads the stored model for a nonzero id. With id 0 an empty string is parsed, which
        /// matches nothing and leaves the constructor defaults. Errors are logged and not rethrown,
        /// so the restoring constructor still completes.
        /// </summary>
        public override void RetrieveMatchModel()
        {
            try
            {
                MatchDataGateway gw = new MatchDataGateway();
                string matchData = string.Empty;
                if (this.matchID != 0)
                {
                    matchData = gw.GetMatchModel(this.matchID);
                }
                this.Deserialize(matchData);
            }
            catch (Exception err)
            {
                this.logger.Error(err);
            }
        }

        #endregion

        #region MessageConsumer
        /// <summary>
        /// restituisce l'istanza del giocatore attualmente nel match
        /// </summary>
        public override IPlayer GetPlayerById(Guid playerId)
        {
           // Looks the id up in PlayersDirectory without checking this match's player list;
           // IsPlayerInMatch is the membership check.
           return PlayersDirectory.GetPlayerById(playerId);
        }

        public override Guid GetPlayerId(string username)
        {
            return PlayersDirectory.GetPlayerId(username);
        }
        /// <summary>
        /// ottiene la raccolta dei giocatori nel match
        /// </summary>
        public override PlayersCollection GetPlayers()
        {
            return PlayersDirectory.GetPlayers(this.players);
        }
        /// <summary>
        /// verifica se il giocatore <paramref>playerId</paramref> è nel match
        /// </summary>
        public override bool IsPlayerInMatch(Guid playerId)
        {
            return this.players.Contains(playerId);
        }
        #endregion
        /// <summary>
        /// invia un messaggio di chat all'intera sessione
        /// </summary>
        public override void SendChatMessage(string message)
        {
            // Server-originated chat to the whole session, built without a sender.
            Message chatMessage = new Message(MessageTypes.Document, (int)GameProtocolMessageCodes.ChatMessage);
            chatMessage.Body = message;
            this.session.SendMessageToAll(chatMessage);
        }

        public bool IsSubstitutedPosition(OnTablePosition position)
        {
            return this.substitutedPositions.Contains(position);
        }

        private void SendMessageToPlayers(IMessage message)
        {
            this.SendMessageToPlayers(message, Guid.Empty);
        }

        /// <summary>
        /// Sends a separate Clone of the message to each occupied seat except the excluded id, with
        /// the sender blanked, the player as destination and the match id as container. The
        /// one-argument overload passes Guid.Empty to reach every seated player.
        /// </summary>
        private void SendMessageToPlayers(IMessage message, Guid playerIdToExclude)
        {
            if (this.IsPositionOccupied(OnTablePosition.Nord) && this.NordPlayer != null && this.NordPlayer.PlayerId != playerIdToExclude)
            {
                IMessage clonedMessage = message.Clone();
                clonedMessage.SenderId = Guid.Empty;
                clonedMessage.DestinationId = this.NordPlayer.PlayerId;
                clonedMessage.ContainerId = this.MatchId;
                this.session.SendMessage(clonedMessage);
            }
            if (this.IsPositionOccupied(OnTablePosition.Est) && this.EstPlayer != null && this.EstPlayer.PlayerId != playerIdToExclude)
            {
                IMessage clonedMessage = message.Clone();
                clonedMessage.SenderId = Guid.Empty;
                clonedMessage.DestinationId = this.EstPlayer.PlayerId;
                clonedMessage.ContainerId = this.MatchId;
                this.session.SendMessage(clonedMessage);
            }
            if (this.IsPositionOccupied(OnTablePosition.Ovest) && this.OvestPlayer != null && this.OvestPlayer.PlayerId != playerIdToExclude)
            {
                IMessage clonedMessage = message.Clone();
                clonedMessage.SenderId = Guid.Empty;
                clonedMessage.DestinationId = this.OvestPlayer.PlayerId;
                clonedMessage.ContainerId = this.MatchId;
                this.session.SendMessage(clonedMessage);
            }
            if (this.IsPositionOccupied(OnTablePosition.Sud) && this.SudPlayer != null && this.SudPlayer.PlayerId != playerIdToExclude)
            {
                IMessage clonedMessage = message.Clone();
                clonedMessage.SenderId = Guid.Empty;
                clonedMessage.DestinationId = this.SudPlayer.PlayerId;
                clonedMessage.ContainerId = this.MatchId;
                this.session.SendMessage(clonedMessage);
            }
        }

        private int ComputePenaltyForAbandon(OnTablePosition position)
        {
            return this.ComputePenaltyForAbandon(position, false);
        }

        /// <summary>
        /// Penalty for an abandoner's side: the opponents' lead in hundreds, rounded, with only a
        /// positive lead counting, gives 2 * (3 + hundreds). Math.Round rounds halves to even.
        /// Example: a lead of 260 gives 2.6, then 3, penalty 12; a lead of 250 gives 2 and 10; a
        /// lead of 40 gives 0.
        /// </summary>
        private int ComputePenaltyForAbandon(OnTablePosition position, bool scoresAlreadyComputed)
        {
            ScoreTable nordSudScoresCopy = null;
            ScoreTable estOvestScoresCopy = null;
            int penalty = 0;
            if (!scoresAlreadyComputed)
            {
                this.ComputeCardsOnTableScore();
                nordSudScoresCopy = (ScoreTable)this.nordSudScoreTable.Clone();
                estOvestScoresCopy = (ScoreTable)this.estOvestScoreTable.Clone();
                nordSudScoresCopy.UpdateGrandTotal();
                estOvestScoresCopy.UpdateGrandTotal();
            }
            else
            {
                nordSudScoresCopy = (ScoreTable)this.nordSudScoreTable.Clone();
                estOvestScoresCopy = (ScoreTable)this.estOvestScoreTable.Clone();
            }
            double res = 0;
            if (position == OnTablePosition.Nord || position == OnTablePosition.Sud)
            {
                res = Math.Round((estOvestScoresCopy.GrandTotal - nordSudScoresCopy.GrandTotal) / 100f);
                if (res > 0)
                {
                    penalty = 2 * (3 + (int)Math.Abs(res));
                }
            }
            else if (position == OnTablePosition.Est || position == OnTablePosition.Ovest)
            {
                res = Math.Round((nordSudScoresCopy.GrandTotal - estOvestScoresCopy.GrandTotal) / 100f);
                if (res > 0)
                {
                    penalty = 2 * (3 + (int)Math.Abs(res));
                }
            }
            return penalty;
        }

        /// <summary>
        /// Writes the whole match as one XML-like string. It holds a header of attributes, both
        /// score tables, the stack and discard pile, and the pozzetti when they exist. It then adds
        /// each side's sets on the table and one element per seat that ever had a username, with
        /// its snapshot. Deserialize reads it back with patterns that expect exactly this attribute
        /// order.
        /// </summary>
        private string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<match name=\"{0}\" type=\"{1}\" setType=\"{2}\" status=\"{3}\" allowObservers=\"{4}\" sideInTurn=\"{5}\" currentSet=\"{6}\" currentSetStarted=\"{7}\" nordSudPozzettoTaken=\"{8}\" estOvestPozzettoTaken=\"{9}\">",
                this.MatchName,
                (int)this.MatchType,
                (int)this.MatchSetType,
                (int)this.MatchStatus,
                this.AllowObservers,
                (int)this.sideInTurn,
                this.CurrentSet,
                this.CurrentSetStarted,
                this.NordSudPozzettoTaken,
                this.EstOvestPozzettoTaken);
            sb.Append("<nordSudScoreTable>");
            sb.Append(this.nordSudScoreTable.Serialize());
            sb.Append("</nordSudScoreTable>");
            sb.Append("<estOvestScoreTable>");
            sb.Append(this.estOvestScoreTable.Serialize());
            sb.Append("</estOvestScoreTable>");
            sb.Append("<playingCardStack>");
            sb.Append(this.playingCardStack.Serialize());
            sb.Append("</playingCardStack>");
            sb.Append("<discardCardSet>");
            sb.Append(this.discardCardSet.Serialize());
            sb.Append("</discardCardSet>");
            if (this.topPozzetto != null)
            {
                sb.Append("<topPozzetto>");
                sb.Append(this.topPozzetto.Serialize());
                sb.Append("</topPozzetto>");
            }
            if (this.bottomPozzetto != null)
            {
                sb.Append("<bottomPozzetto>");
                sb.Append(this.bottomPozzetto.Serialize());
                sb.Append("</bottomPozzetto>");
            }
            sb.Append("<nordSudCardSetOnTable>");
            foreach (DictionaryEntry de in this.NSCardSetOnTable)
            {
                CardSet cs = (CardSet)de.Value;
                sb.Append(cs.Serialize());
            }
            sb.Append("</nordSudCardSetOnTable>");
            sb.Append("<estOvestCardSetOnTable>");
            foreach (DictionaryEntry de in this.EOCardSetOnTable)
            {
                CardSet cs = (CardSet)de.Value;
                sb.Append(cs.Serialize());
            }
            sb.Append("</estOvestCardSetOnTable>");
            sb.Append("<players>");
            // A seat is written only when a username was ever stored for it, so an unused seat is
            // left out and Deserialize keeps its defaults.
            if (this.leavedUsernames[1].Length > 0)
            {
                string username = this.leavedUsernames[1];
                bool pozzettoTaken = this.leavedUsersPozzettoTakenStatus[1];
                bool canDiscard = this.leavedUsersCanDiscardStatus[1];
                PlayerMatchStatus matchStatus = this.leavedUsersMatchStatus[1];
                string serializedData = this.leavedUserCards[1].Serialize();
                sb.AppendFormat("<nord username=\"{0}\" pozzettoTaken=\"{1}\" canDiscard=\"{2}\" matchStatus=\"{3}\">", username, pozzettoTaken, canDiscard, (int)matchStatus);
                sb.Append(serializedData);
                sb.Append("</nord>");
            }
            if (this.leavedUsernames[2].Length > 0)
            {
                string username = this.leavedUsernames[2];
                bool pozzettoTaken = this.leavedUsersPozzettoTakenStatus[2];
                bool canDiscard = this.leavedUsersCanDiscardStatus[2];
                PlayerMatchStatus matchStatus = this.leavedUsersMatchStatus[2];
                string serializedData = this.leavedUserCards[2].Serialize();
                sb.AppendFormat("<est username=\"{0}\" pozzettoTaken=\"{1}\" canDiscard=\"{2}\" matchStatus=\"{3}\">", username, pozzettoTaken, canDiscard, (int)matchStatus);
                sb.Append(serializedData);
                sb.Append("</est>");
            }
            if (this.leavedUsernames[3].Length > 0)
            {
                string username = this.leavedUsernames[3];
                bool pozzettoTaken = this.leavedUsersPozzettoTakenStatus[3];
                bool canDiscard = this.leavedUsersCanDiscardStatus[3];
                PlayerMatchStatus matchStatus = this.leavedUsersMatchStatus[3];
                string serializedData = this.leavedUserCards[3].Serialize();
                sb.AppendFormat("<sud username=\"{0}\" pozzettoTaken=\"{1}\" canDiscard=\"{2}\" matchStatus=\"{3}\">", username, pozzettoTaken, canDiscard, (int)matchStatus);
                sb.Append(serializedData);
                sb.Append("</sud>");
            }
            if (this.leavedUsernames[4].Length > 0)
            {
                string username = this.leavedUsernames[4];
                bool pozzettoTaken = this.leavedUsersPozzettoTakenStatus[4];
                bool canDiscard = this.leavedUsersCanDiscardStatus[4];
                PlayerMatchStatus matchStatus = this.leavedUsersMatchStatus[4];
                string serializedData = this.leavedUserCards[4].Serialize();
                sb.AppendFormat("<ovest username=\"{0}\" pozzettoTaken=\"{1}\" canDiscard=\"{2}\" matchStatus=\"{3}\">", username, pozzettoTaken, canDiscard, (int)matchStatus);
                sb.Append(serializedData);
                sb.Append("</ovest>");
            }
            sb.Append("</players>");
            sb.Append("</match>");
            return sb.ToString();
        }

        private void Deserialize(string modelData)
        {
            // The attributes must appear in the order Serialize writes them, and each must be
            // non-empty because of [^"]+. An empty match name therefore makes the header fail to
            // match, and every header field keeps its previous value.
            Regex rMatch = new Regex(@"<match name=""(?<name>[^""]+)"" type=""(?<type>[^""]+)"" setType=""(?<setType>[^""]+)"" status=""(?<status>[^""]+)"" allowObservers=""(?<allowObservers>[^""]+)"" sideInTurn=""(?<sideInTurn>[^""]+)"" currentSet=""(?<currentSet>[^""]+)"" currentSetStarted=""(?<currentSetStarted>[^""]+)"" nordSudPozzettoTaken=""(?<nordSudPozzettoTaken>[^""]+)"" estOvestPozzettoTaken=""(?<estOvestPozzettoTaken>[^""]+)"">(?<matchModel>.*)</match>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex rNordSudScoreTable = new Regex(@"<nordSudScoreTable>(?<scoreTable>.*)</nordSudScoreTable>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex rEstOvestScoreTable = new Regex(@"<estOvestScoreTable>(?<scoreTable>.*)</estOvestScoreTable>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex rPlayingCardStack = new Regex(@"<playingCardStack>(?<cardStack>.*)</playingCardStack>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex rDiscardCardSet = new Regex(@"<discardCardSet>(?<cardSet>.*)</discardCardSet>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex rTopPozzetto = new Regex(@"<topPozzetto>(?<cardSet>.*)</topPozzetto>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex rBottomPozzetto = new Regex(@"<bottomPozzetto>(?<cardSet>.*)</bottomPozzetto>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex rNorthSouthCardSetOnTable = new Regex(@"<nordSudCardSetOnTable>(?<cardSet>.*)</nordSudCardSetOnTable>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex rEastWestCardSetOnTable = new Regex(@"<estOvestCardSetOnTable>(?<cardSet>.*)</estOvestCardSetOnTable>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex rNord = new Regex(@"<nord username=""(?<username>[^""]+)"" pozzettoTaken=""(?<pozzettoTaken>[^""]+)"" canDiscard=""(?<canDiscard>[^""]+)"" matchStatus=""(?<matchStatus>[^""]+)"">(?<cardSet>.*)</nord>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex rEst = new Regex(@"<est username=""(?<username>[^""]+)"" pozzettoTaken=""(?<pozzettoTaken>[^""]+)"" canDiscard=""(?<canDiscard>[^""]+)"" matchStatus=""(?<matchStatus>[^""]+)"">(?<cardSet>.*)</est>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex rSud = new Regex(@"<sud username=""(?<username>[^""]+)"" pozzettoTaken=""(?<pozzettoTaken>[^""]+)"" canDiscard=""(?<canDiscard>[^""]+)"" matchStatus=""(?<matchStatus>[^""]+)"">(?<cardSet>.*)</sud>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex rOvest = new Regex(@"<ovest username=""(?<username>[^""]+)"" pozzettoTaken=""(?<pozzettoTaken>[^""]+)"" canDiscard=""(?<canDiscard>[^""]+)"" matchStatus=""(?<matchStatus>[^""]+)"">(?<cardSet>.*)</ovest>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Match mMatch = rMatch.Match(modelData);
            Match mNordSudScoreTable = rNordSudScoreTable.Match(modelData);
            Match mEstOvestScoreTable = rEstOvestScoreTable.Match(modelData);
            Match mPlayingCardStack = rPlayingCardStack.Match(modelData);
            Match mDiscardCardSet = rDiscardCardSet.Match(modelData);
            Match mTopPozzetto = rTopPozzetto.Match(modelData);
            Match mBottomPozzetto = rBottomPozzetto.Match(modelData);
            Match mNSCardSetOnTable = rNorthSouthCardSetOnTable.Match(modelData);
            Match mEOCardSetOnTable = rEastWestCardSetOnTable.Match(modelData);
            Match mNord = rNord.Match(modelData);
            Match mEst = rEst.Match(modelData);
            Match mOvest = rOvest.Match(modelData);
            Match mSud = rSud.Match(modelData);
            CardSet tempCardSet;
            CardSet discardedCardSet = new CardSet();
            CardSet topPozzettoCardSet = new CardSet();
            CardSet bottomPozzettoCardSet = new CardSet();
            CardStack playingCardStackDeck = new CardStack();
            if (mMatch.Success)
            {
                string name = mMatch.Groups["name"].Value;
                MatchType type = (MatchType)Convert.ToInt32(mMatch.Groups["type"].Value);
                MatchSetType setType = (MatchSetType)Convert.ToInt32(mMatch.Groups["setType"].Value);
                MatchStatus status = (MatchStatus)Convert.ToInt32(mMatch.Groups["status"].Value);
                bool allowObservers = Convert.ToBoolean(mMatch.Groups["allowObservers"].Value);
                OnTablePosition sidePosition = (OnTablePosition)Convert.ToInt32(mMatch.Groups["sideInTurn"].Value);
                int currSet = Convert.ToInt32(mMatch.Groups["currentSet"].Value);
                bool isCurrSetStarted = Convert.ToBoolean(mMatch.Groups["currentSetStarted"].Value);
                bool nsPTaken = Convert.ToBoolean(mMatch.Groups["nordSudPozzettoTaken"].Value);
                bool eoPTaken = Convert.ToBoolean(mMatch.Groups["estOvestPozzettoTaken"].Value);
                this.MatchName = name;
                this.MatchType = type;
                this.MatchSetType = setType;
                this.MatchStatus = status;
                this.AllowObservers = allowObservers;
                this.sideInTurn = sidePosition;
                this.currentSet = currSet;
                this.currentSetStarted = isCurrSetStarted;
                this.NordSudPozzettoTaken = nsPTaken;
                this.EstOvestPozzettoTaken = eoPTaken;
                // Recomputes numberOfSets from the restored set type, since only the type is
                // stored.
                this.SetMatchSetType(this.MatchSetType);
            }
            if (mNordSudScoreTable.Success)
            {
                string scoreTable = mNordSudScoreTable.Groups["scoreTable"].Value;
                ScoreTable st = new ScoreTable();
                st.Deserialize(scoreTable);
                this.nordSudScoreTable = st;
            }
            if (mEstOvestScoreTable.Success)
            {
                string scoreTable = mEstOvestScoreTable.Groups["scoreTable"].Value;
                ScoreTable st = new ScoreTable();
                st.Deserialize(scoreTable);
                this.estOvestScoreTable = st;
            }
            if (mPlayingCardStack.Success)
            {
                string cardStack = mPlayingCardStack.Groups["cardStack"].Value;
                playingCardStackDeck.Deserialize(cardStack);
                this.playingCardStack = playingCardStackDeck;
            }
            if (mDiscardCardSet.Success)
            {
                string cardSet = mDiscardCardSet.Groups["cardSet"].Value;
                discardedCardSet.Deserialize(cardSet);
                this.discardCardSet = discardedCardSet;
            }
            if (mTopPozzetto.Success)
            {
                string cardSet = mTopPozzetto.Groups["cardSet"].Value;
                topPozzettoCardSet.Deserialize(cardSet);
                this.topPozzetto = topPozzettoCardSet;
                // Pozzetto-taken flags are not stored; an empty stored pozzetto is read as taken.
                // Example: a top pozzetto with 0 cards sets firstPozzettoTaken true.
                this.firstPozzettoTaken = topPozzettoCardSet.NumberOfCards == 0;
            }
            if (mBottomPozzetto.Success)
            {
                string cardSet = mBottomPozzetto.Groups["cardSet"].Value;
                bottomPozzettoCardSet.Deserialize(cardSet);
                this.bottomPozzetto = bottomPozzettoCardSet;
                this.secondPozzettoTaken = bottomPozzettoCardSet.NumberOfCards == 0;
            }
            if (mNSCardSetOnTable.Success)
            {
                // Each side's table is rebuilt by matching single card sets inside its element
                // with CardSet.RegularExpression, deserializing each and keying it by CardSetId.
                MatchCollection mc = CardSet.RegularExpression.Matches(mNSCardSetOnTable.Groups["cardSet"].Value);
                this.nsCardSetOnTable.Clear();
                foreach (Match cs in mc)
                {
                    tempCardSet = new CardSet();
                    tempCardSet.Deserialize(cs.Value);
                    this.nsCardSetOnTable.Add(tempCardSet.CardSetId, tempCardSet);
                }
            }
            if (mEOCardSetOnTable.Success)
            {
                MatchCollection mc = CardSet.RegularExpression.Matches(mEOCardSetOnTable.Groups["cardSet"].Value);
                this.eoCardSetOnTable.Clear();
                foreach (Match cs in mc)
                {
                    tempCardSet = new CardSet();
                    tempCardSet.Deserialize(cs.Value);
                    this.eoCardSetOnTable.Add(tempCardSet.CardSetId, tempCardSet);
                }
            }
            if (mNord.Success)
            {
                CardSet nordPlayingCardSet = new CardSet();
                string cardSetData = mNord.Groups["cardSet"].Value;
                string username = mNord.Groups["username"].Value;
                bool pozzettoTaken = Convert.ToBoolean(mNord.Groups["pozzettoTaken"].Value);
                bool canDiscard = Convert.ToBoolean(mNord.Groups["canDiscard"].Value);
                PlayerMatchStatus matchStatus = (PlayerMatchStatus)Convert.ToInt32(mNord.Groups["matchStatus"].Value);
                nordPlayingCardSet.Deserialize(cardSetData);
                this.leavedUsernames[1] = username;
                this.leavedUserCards[1] = nordPlayingCardSet;
                this.leavedUsersCanDiscardStatus[1] = canDiscard;
                this.leavedUsersPozzettoTakenStatus[1] = pozzettoTaken;
                this.leavedUsersMatchStatus[1] = matchStatus;
                // Every stored player is listed as abandoned at their seat, so with
                // allowOtherPlayers false only they can sit there. SortedList.Add throws on a
                // repeated key, so a username stored for two seats throws here.
                this.abandonedPlayers.Add(username.ToLower(), OnTablePosition.Nord);
            }
            if (mOvest.Success)
            {
                CardSet ovestPlayingCardSet = new CardSet();
                string cardSetData = mOvest.Groups["cardSet"].Value;
                string username = mOvest.Groups["username"].Value;
                bool pozzettoTaken = Convert.ToBoolean(mOvest.Groups["pozzettoTaken"].Value);
                bool canDiscard = Convert.ToBoolean(mOvest.Groups["canDiscard"].Value);
                PlayerMatchStatus matchStatus = (PlayerMatchStatus)Convert.ToInt32(mOvest.Groups["matchStatus"].Value);
                ovestPlayingCardSet.Deserialize(cardSetData);
                this.leavedUsernames[4] = username;
                this.leavedUserCards[4] = ovestPlayingCardSet;
                this.leavedUsersCanDiscardStatus[4] = canDiscard;
                this.leavedUsersPozzettoTakenStatus[4] = pozzettoTaken;
                this.leavedUsersMatchStatus[4] = matchStatus;
                this.abandonedPlayers.Add(username.ToLower(), OnTablePosition.Ovest);
            }
            if (mSud.Success)
            {
                CardSet sudPlayingCardSet = new CardSet();
                string cardSetData = mSud.Groups["cardSet"].Value;
                string username = mSud.Groups["username"].Value;
                bool pozzettoTaken = Convert.ToBoolean(mSud.Groups["pozzettoTaken"].Value);
                bool canDiscard = Convert.ToBoolean(mSud.Groups["canDiscard"].Value);
                PlayerMatchStatus matchStatus = (PlayerMatchStatus)Convert.ToInt32(mSud.Groups["matchStatus"].Value);
                sudPlayingCardSet.Deserialize(cardSetData);
                this.leavedUsernames[3] = username;
                this.leavedUserCards[3] = sudPlayingCardSet;
                this.leavedUsersCanDiscardStatus[3] = canDiscard;
                this.leavedUsersPozzettoTakenStatus[3] = pozzettoTaken;
                this.leavedUsersMatchStatus[3] = matchStatus;
                this.abandonedPlayers.Add(username.ToLower(), OnTablePosition.Sud);
            }
            if (mEst.Success)
            {
                CardSet estPlayingCardSet = new CardSet();
                string cardSetData = mEst.Groups["cardSet"].Value;
                string username = mEst.Groups["username"].Value;
                bool pozzettoTaken = Convert.ToBoolean(mEst.Groups["pozzettoTaken"].Value);
                bool canDiscard = Convert.ToBoolean(mEst.Groups["canDiscard"].Value);
                PlayerMatchStatus matchStatus = (PlayerMatchStatus)Convert.ToInt32(mEst.Groups["matchStatus"].Value);
                estPlayingCardSet.Deserialize(cardSetData);
                this.leavedUsernames[2] = username;
                this.leavedUserCards[2] = estPlayingCardSet;
                this.leavedUsersCanDiscardStatus[2] = canDiscard;
                this.leavedUsersPozzettoTakenStatus[2] = pozzettoTaken;
                this.leavedUsersMatchStatus[2] = matchStatus;
                this.abandonedPlayers.Add(username.ToLower(), OnTablePosition.Est);
            }
        }
    }
}
