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
