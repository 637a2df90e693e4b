-- config.mdb (Jet): the antispam configuration. Folder: <MEProductFolder>. Flags are numbers, -1 is on.
-- Each statement ends with ";" at the end of a line.
CREATE TABLE [antispam2] (
  [checkwhitelist] INTEGER NOT NULL,
  [checkblacklist] INTEGER NOT NULL);
INSERT INTO [antispam2] ([checkwhitelist], [checkblacklist]) VALUES (-1, -1);
CREATE TABLE [autowhitelistplugin] (
  [enable_autowhitelistfiltering] INTEGER NOT NULL,
  [enable_autowhitelist] INTEGER NOT NULL,
  [max_records] INTEGER NOT NULL);
INSERT INTO [autowhitelistplugin] ([enable_autowhitelistfiltering], [enable_autowhitelist], [max_records]) VALUES (-1, -1, 30000);
CREATE TABLE [tb_personal_wlbl] (
  [pwl_enabled] INTEGER NOT NULL,
  [pbl_enabled] INTEGER NOT NULL);
INSERT INTO [tb_personal_wlbl] ([pwl_enabled], [pbl_enabled]) VALUES (-1, -1);
CREATE TABLE [edt] (
  [notperimetersmtp] INTEGER NOT NULL);
INSERT INTO [edt] ([notperimetersmtp]) VALUES (0);
CREATE TABLE [plugingroups] (
  [id] TEXT PRIMARY KEY,
  [enabled] INTEGER NOT NULL);
INSERT INTO [plugingroups] ([id], [enabled]) VALUES ('antispam', -1);
CREATE TABLE [domain_list] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [entry] TEXT NOT NULL,
  [Description] TEXT NULL,
  [dkim_enabled] BIT NOT NULL DEFAULT 0,
  [dkim_private_key_store] TEXT NULL,
  [dkim_private_key_info] TEXT NULL,
  [dkim_certificate_name] TEXT NULL,
  [dkim_signature_ttl] INTEGER NOT NULL DEFAULT 604800,
  [dkim_key_cache_timeout] INTEGER NOT NULL DEFAULT 43200,
  [dkim_headers_from] BIT NOT NULL DEFAULT 1,
  [dkim_headers_to] BIT NOT NULL DEFAULT 1,
  [dkim_headers_subject] BIT NOT NULL DEFAULT 1,
  [dkim_headers_date] BIT NOT NULL DEFAULT 1,
  [dkim_headers_message_id] BIT NOT NULL DEFAULT 1,
  [dkim_selector] TEXT NULL);
CREATE TABLE [perimetersmtpservers] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [ip] TEXT NOT NULL,
  [description] TEXT NULL);
