-- The server's tables, applied at every start. MariaDB with lower_case_table_names=1, database dbo.
CREATE TABLE IF NOT EXISTS Settings (
    ScopeType VARCHAR(50) NOT NULL, ScopeId VARCHAR(100) NOT NULL, RootKey VARCHAR(200) NOT NULL, Value LONGTEXT NOT NULL,
    PRIMARY KEY (ScopeType, ScopeId, RootKey));
CREATE TABLE IF NOT EXISTS Users (
    UserId INT AUTO_INCREMENT PRIMARY KEY, UserType VARCHAR(50) NOT NULL, UserKey VARCHAR(255) NOT NULL,
    Username VARCHAR(255) NOT NULL, DisplayName VARCHAR(255) NULL, Password VARCHAR(255) NULL, Token VARCHAR(255) NULL,
    CookieSecret VARCHAR(255) NULL, LockSecret VARCHAR(255) NULL, MailError TEXT NULL, PrimaryTeamId INT NULL,
    IsDisabled BOOL NOT NULL DEFAULT 0, Deleted BOOL NOT NULL DEFAULT 0, KEY (UserType, UserKey));
CREATE TABLE IF NOT EXISTS PasswordResets (
    UserId INT PRIMARY KEY, Secret VARCHAR(255) NOT NULL, Requested DATETIME NOT NULL, Expires DATETIME NOT NULL);
CREATE TABLE IF NOT EXISTS ServerRoleMembers (
    RoleName VARCHAR(100) NOT NULL, UserId INT NOT NULL, PRIMARY KEY (RoleName, UserId));
-- Timelines (UserId is the owner; Home 'server' marks the owner's server tag timeline), their change logs
-- and the tables the user deletion's SQL cleans.
CREATE TABLE IF NOT EXISTS Timelines (
    TimelineId INT AUTO_INCREMENT PRIMARY KEY, TimelineKey VARCHAR(100) NOT NULL UNIQUE, UserId INT NOT NULL,
    SchemaName VARCHAR(100) NOT NULL, Home VARCHAR(50) NULL, DeviceName VARCHAR(255) NULL, VersionId INT NULL,
    EstablishmentId INT NOT NULL DEFAULT 0, KEY (UserId));
CREATE TABLE IF NOT EXISTS Changes (
    ChangeId INT AUTO_INCREMENT PRIMARY KEY, TimelineId INT NOT NULL, EntityType VARCHAR(50) NOT NULL, EntityId INT NOT NULL,
    EntityValues LONGTEXT NOT NULL, FOREIGN KEY (TimelineId) REFERENCES Timelines (TimelineId) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS TimelineGroups (GroupId INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS TimelineGroupMappings (TimelineId INT NOT NULL, GroupId INT NOT NULL, PRIMARY KEY (TimelineId, GroupId),
    FOREIGN KEY (TimelineId) REFERENCES Timelines (TimelineId) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS TimelineTagCombinations (TagCombinationId INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS Tags (TagId INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS TimelineTagMappings (
    TimelineId INT NOT NULL, TagCombinationId INT NOT NULL, TagId INT NOT NULL, PRIMARY KEY (TimelineId, TagCombinationId, TagId),
    FOREIGN KEY (TimelineId) REFERENCES Timelines (TimelineId) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS Versions (VersionId INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS Establishments (EstablishmentId INT AUTO_INCREMENT PRIMARY KEY, UserId INT NOT NULL);
CREATE TABLE IF NOT EXISTS Breaks (BreakId INT AUTO_INCREMENT PRIMARY KEY, UserId INT NOT NULL, EstablishmentId INT NOT NULL DEFAULT 0);
