-- Tables the gateways read and write (MariaDB).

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
