-- ControlLists.sdf (SQL Server Compact): the global, auto- and personal white and black lists.
-- Folder: <MEProductFolder>/Data. Each statement ends with ";" at the end of a line.
CREATE TABLE [GlobalWhiteList] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [Email] NVARCHAR(255) NOT NULL,
  [Type] INT NOT NULL,
  [Description] NVARCHAR(250) NULL);
CREATE UNIQUE INDEX [UQ_GlobalWhiteList] ON [GlobalWhiteList] ([Email], [Type]);
CREATE TABLE [GlobalBlackList] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [Email] NVARCHAR(255) NOT NULL,
  [Type] INT NOT NULL,
  [Description] NVARCHAR(250) NULL);
CREATE UNIQUE INDEX [UQ_GlobalBlackList] ON [GlobalBlackList] ([Email], [Type]);
CREATE TABLE [AutoWhiteList] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [Email] NVARCHAR(255) NOT NULL,
  [Count] INT NOT NULL,
  [TimeStamp] DATETIME NOT NULL);
CREATE UNIQUE INDEX [UQ_AutoWhiteList] ON [AutoWhiteList] ([Email]);
CREATE TABLE [PWLBL_Users] (
  [UserId] INTEGER PRIMARY KEY AUTOINCREMENT,
  [Sid] NVARCHAR(50) NOT NULL);
CREATE TABLE [PWLBL_UserEmails] (
  [UserEmailsID] INT NOT NULL REFERENCES [PWLBL_Users] ([UserId]),
  [UserEmail] NVARCHAR(200) NOT NULL);
CREATE TABLE [PWLBL_Emails] (
  [EmailId] INTEGER PRIMARY KEY AUTOINCREMENT,
  [EmailAddress] NVARCHAR(200) NOT NULL);
CREATE UNIQUE INDEX [UQ_PWLBL_Emails] ON [PWLBL_Emails] ([EmailAddress]);
CREATE TABLE [PersonalWhiteList] (
  [EmailId] INT NOT NULL REFERENCES [PWLBL_Emails] ([EmailId]),
  [UserId] INT NOT NULL REFERENCES [PWLBL_Users] ([UserId]),
  PRIMARY KEY ([EmailId], [UserId]));
CREATE TABLE [PersonalBlackList] (
  [EmailId] INT NOT NULL REFERENCES [PWLBL_Emails] ([EmailId]),
  [UserId] INT NOT NULL REFERENCES [PWLBL_Users] ([UserId]),
  PRIMARY KEY ([EmailId], [UserId]));
