-- Tables the gateways read and write (MariaDB).

-- ASP.NET membership and profile (stand-in providers)
-- Users are added with plain SQL, e.g.:
-- INSERT INTO aspnet_users (UserName, LoweredUserName, Password) VALUES ('anna', 'anna', SHA2('secret', 256));
-- INSERT INTO aspnet_profile_searchable (UserID, UserAccountStatus) VALUES (LAST_INSERT_ID(), 1);
CREATE TABLE aspnet_users (
	UserId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	ApplicationId INT NOT NULL DEFAULT 1,
	UserName VARCHAR(255) NOT NULL,
	LoweredUserName VARCHAR(255) NOT NULL UNIQUE,
	Password CHAR(64) NOT NULL,
	Email VARCHAR(255) NULL,
	IsAdmin TINYINT NOT NULL DEFAULT 0,
	IsHiddenObserver TINYINT NOT NULL DEFAULT 0
);
-- One row per user; the profile provider maps each profile property to the column of the same
-- name. The statistics (MatchPlayedCount, WonMatchCount, FidelityIndex...) live in userstats:
-- the gateways join both tables and name those columns unqualified.
CREATE TABLE aspnet_profile_searchable (
	UserID INT NOT NULL PRIMARY KEY,
	UserAccountStatus INT NOT NULL DEFAULT 0,
	Gender INT NOT NULL DEFAULT 0,
	AvatarUrl VARCHAR(255) NULL
);

-- Tournament tables (stand-in BurracowebTorneoObjects)
-- Stato: 0 OFF, 1 ON, 2 Concluso. DurataTurno in seconds. NMT: row of torneo_nmt.
CREATE TABLE torneo_nmt (
	NMTID INT NOT NULL PRIMARY KEY,
	Descrizione VARCHAR(100) NOT NULL,
	MatchSetType INT NOT NULL
);
CREATE TABLE torneo (
	TorneoID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Nome VARCHAR(255) NOT NULL,
	Stato INT NOT NULL DEFAULT 0,
	NMT INT NOT NULL,
	DurataTurno INT NOT NULL,
	NumeroTurni INT NOT NULL
);
CREATE TABLE torneo_partecipante (
	PartecipanteID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	TorneoID INT NOT NULL,
	UserId INT NOT NULL
);
CREATE TABLE torneo_coppia (
	TorneoID INT NOT NULL,
	CoppiaNumero INT NOT NULL,
	Girone INT NOT NULL DEFAULT 1,
	PartecipanteI INT NOT NULL,
	PartecipanteII INT NOT NULL,
	PRIMARY KEY (TorneoID, CoppiaNumero)
);
-- TurnoID numbers the rounds of one tournament (1, 2, ...). TurnoConcluso: 0 not started, 1 INCORSO, 2 Concluso.
CREATE TABLE torneo_turno (
	TorneoID INT NOT NULL,
	TurnoID INT NOT NULL,
	TurnoConcluso INT NOT NULL DEFAULT 0,
	PRIMARY KEY (TorneoID, TurnoID)
);
-- Stato: 0 to play, 1 InSfida, 2 Giocata.
CREATE TABLE torneo_sfida (
	SfidaID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	TorneoID INT NOT NULL,
	Turno INT NOT NULL,
	Girone INT NOT NULL DEFAULT 1,
	TavoloNumero INT NOT NULL,
	Coppia1Numero INT NOT NULL,
	Coppia2Numero INT NOT NULL,
	Coppia1Risultato INT NOT NULL DEFAULT 0,
	Coppia2Risultato INT NOT NULL DEFAULT 0,
	Stato INT NOT NULL DEFAULT 0
);
-- One row per pair and round: the pair's total (Risultato) and victory points (Punteggio).
CREATE TABLE torneo_classifica (
	TorneoID INT NOT NULL,
	TurnoID INT NOT NULL,
	CoppiaID INT NOT NULL,
	Girone INT NOT NULL DEFAULT 1,
	Risultato INT NOT NULL DEFAULT 0,
	Punteggio INT NOT NULL DEFAULT 0,
	PartiteGiocate INT NOT NULL DEFAULT 0,
	PRIMARY KEY (TorneoID, TurnoID, CoppiaID)
);
-- Victory points of the winning pair by score difference; DifferenzaMax NULL = no upper bound.
CREATE TABLE torneo_vp (
	TorneoID INT NOT NULL,
	DifferenzaMin INT NOT NULL,
	DifferenzaMax INT NULL,
	VP INT NOT NULL,
	PRIMARY KEY (TorneoID, DifferenzaMin)
);
