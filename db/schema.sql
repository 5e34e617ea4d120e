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

-- Game tables

CREATE TABLE games (
  GameID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  GameName VARCHAR(255) NOT NULL,
  GameDescription VARCHAR(255) NOT NULL DEFAULT ''
);
-- Game 1 is the one the static statistics lookups read and aspnet_users.ApplicationId defaults to;
-- the gameName of the gameConfiguration section names it.
INSERT INTO games (GameID, GameName) VALUES (1, 'Burraco');

CREATE TABLE userstats (
  GameID INT NOT NULL,
  UserId INT NOT NULL,
  Username VARCHAR(255) NOT NULL DEFAULT '',
  MatchPlayedCount INT NOT NULL DEFAULT 0,
  WonMatchCount INT NOT NULL DEFAULT 0,
  LostMatchCount INT NOT NULL DEFAULT 0,
  Score FLOAT NOT NULL DEFAULT 0,
  AbandonCount INT NOT NULL DEFAULT 0,
  TechnicalAbandonCount INT NOT NULL DEFAULT 0,
  FidelityIndex FLOAT NOT NULL DEFAULT 0,
  SuspentionMatchIndex FLOAT NOT NULL DEFAULT 0,
  LastUpdateDate DATETIME NOT NULL,
  PRIMARY KEY (GameID, UserId)
);

CREATE TABLE userstats_secondary LIKE userstats;

-- Monthly archives: one row per user and month, ArchiveDate = first day of the month.
CREATE TABLE userstats_archive (
  GameID INT NOT NULL,
  UserId INT NOT NULL,
  Username VARCHAR(255) NOT NULL DEFAULT '',
  MatchPlayedCount INT NOT NULL DEFAULT 0,
  WonMatchCount INT NOT NULL DEFAULT 0,
  LostMatchCount INT NOT NULL DEFAULT 0,
  Score FLOAT NOT NULL DEFAULT 0,
  AbandonCount INT NOT NULL DEFAULT 0,
  TechnicalAbandonCount INT NOT NULL DEFAULT 0,
  FidelityIndex FLOAT NOT NULL DEFAULT 0,
  SuspentionMatchIndex FLOAT NOT NULL DEFAULT 0,
  LastUpdateDate DATETIME NOT NULL,
  ArchiveDate DATETIME NOT NULL,
  PRIMARY KEY (GameID, UserId, ArchiveDate)
);

CREATE TABLE userstats_secondary_archive LIKE userstats_archive;

-- Saved matches (MatchDataGateway).
CREATE TABLE `match` (
  MatchID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  MatchName VARCHAR(255) NOT NULL DEFAULT '',
  MatchType INT NOT NULL,
  MatchSetType INT NOT NULL,
  MatchStatus INT NOT NULL,
  MatchDate DATETIME NOT NULL,
  MatchData LONGTEXT NOT NULL
);

-- Seats of a match; UserId 0 is a guest, Username is written by MatchDataGateway.
CREATE TABLE playersinmatch (
  UserId INT NOT NULL,
  MatchID INT NOT NULL,
  TablePosition INT NULL,
  Username VARCHAR(255) NOT NULL DEFAULT '',
  KEY (MatchID),
  KEY (UserId)
);

-- The match each user left and the seat to take back.
CREATE TABLE leavedmatches (
  Username VARCHAR(255) NOT NULL PRIMARY KEY,
  MatchGuid CHAR(36) NOT NULL,
  TablePosition INT NOT NULL
);

CREATE TABLE community_user_friends (
  UserID INT NOT NULL,
  FriendID INT NOT NULL,
  PRIMARY KEY (UserID, FriendID)
);

CREATE TABLE community_user_blacklist (
  UserID INT NOT NULL,
  BlackListedID INT NOT NULL,
  PRIMARY KEY (UserID, BlackListedID)
);

-- Guest trials, one row per disk serial.
CREATE TABLE aspnet_serials (
  aspnet_serialsID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  SerialNumber VARCHAR(255) NOT NULL DEFAULT '',
  SerialNumberPhysical VARCHAR(255) NOT NULL DEFAULT '',
  FirstAccessData DATETIME NOT NULL,
  LastAccessData DATETIME NOT NULL,
  AccessTimes INT NOT NULL DEFAULT 0,
  BanData DATETIME NOT NULL,
  BanDays INT NOT NULL DEFAULT 0,
  Status INT NOT NULL DEFAULT 0,
  Abandon INT NOT NULL DEFAULT 0,
  Username VARCHAR(255) NOT NULL DEFAULT '',
  Email VARCHAR(255) NOT NULL DEFAULT '',
  KEY (SerialNumber),
  KEY (Username)
);

CREATE TABLE payment (
  PaymentID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  PaymentDate DATETIME NOT NULL,
  Amount FLOAT NOT NULL,
  SubscriptionType INT NOT NULL
);

CREATE TABLE userpayments (
  UserId INT NOT NULL,
  PaymentID INT NOT NULL,
  PRIMARY KEY (UserId, PaymentID)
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
