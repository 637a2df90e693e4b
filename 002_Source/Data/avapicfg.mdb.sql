-- avapicfg.mdb (Jet): the e-mail security configuration: content filtering rules, HTML sanitizer, general settings,
-- local domains, anti-virus and advanced e-mail security engines. Folder: <ProductFolder>/Data. Flags kept as
-- numbers are -1 when on. Each statement ends with ";" at the end of a line.
CREATE TABLE [tb_contcheck] (
  [Id] TEXT PRIMARY KEY,
  [displayname] TEXT NULL,
  [priority] INTEGER NULL,
  [excludeusers] BIT NOT NULL,
  [enabled] BIT NOT NULL,
  [inbound] BIT NOT NULL,
  [outbound] BIT NOT NULL,
  [scaninternal] BIT NOT NULL,
  [scanftphttp] BIT NOT NULL,
  [chksubject] BIT NOT NULL,
  [wholewordsubj] BIT NOT NULL,
  [chkbody] BIT NOT NULL,
  [wholeword] BIT NOT NULL,
  [attcheckingmode] INTEGER NULL,
  [chkpgp] BIT NOT NULL,
  [chkdisplayname] BIT NOT NULL,
  [actiontype] INTEGER NULL,
  [notifyuser] BIT NOT NULL,
  [notifymanager] BIT NOT NULL,
  [log] BIT NOT NULL,
  [logfile] TEXT NULL,
  [movetofolder] TEXT NULL,
  [block] BIT NOT NULL,
  [autosanitize] BIT NOT NULL);
CREATE TABLE [tb_contcheck_attachlist] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [parent_id] TEXT NULL,
  [extension] TEXT NULL);
CREATE TABLE [tb_contcheck_body_list] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [parent_id] TEXT NULL,
  [words] TEXT NULL,
  [operand] INTEGER NULL,
  [index] INTEGER NULL);
CREATE TABLE [tb_contcheck_subject_list] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [parent_id] TEXT NULL,
  [words] TEXT NULL,
  [operand] INTEGER NULL,
  [index] INTEGER NULL);
CREATE TABLE [tb_attachauth] (
  [id] TEXT PRIMARY KEY,
  [displayname] TEXT NULL,
  [priority] INTEGER NOT NULL,
  [enabled] BIT NOT NULL,
  [excludeusers] BIT NOT NULL,
  [maxattachsize] INTEGER NULL,
  [attcheckmode] INTEGER NULL,
  [checkattachex] BIT NOT NULL,
  [checksize] BIT NOT NULL,
  [checkinbound] BIT NOT NULL,
  [checkoutbound] BIT NOT NULL,
  [scaninternal] BIT NOT NULL,
  [scanftphttp] BIT NOT NULL,
  [checkfiletypesize] BIT NOT NULL,
  [maxfiletypesize] INTEGER NULL,
  [checktype] BIT NOT NULL,
  [actiontype] INTEGER NULL,
  [block] BIT NOT NULL,
  [notifyuser] BIT NOT NULL,
  [notifymanager] BIT NOT NULL,
  [log] BIT NOT NULL,
  [logfile] TEXT NULL,
  [movetofolder] TEXT NULL,
  [autosanitize] BIT NOT NULL);
CREATE TABLE [tb_attachauth_attachlist] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [parent_id] TEXT NULL,
  [item] TEXT NULL);
CREATE TABLE [tb_advancedfiltering] (
  [id] TEXT PRIMARY KEY,
  [displayname] TEXT NULL,
  [priority] INTEGER NULL,
  [excludeusers] BIT NOT NULL,
  [enabled] BIT NOT NULL,
  [inbound] BIT NOT NULL,
  [outbound] BIT NOT NULL,
  [scaninternal] BIT NOT NULL,
  [chkheaders] BIT NOT NULL,
  [chksubject] BIT NOT NULL,
  [chkbody] BIT NOT NULL,
  [chkattachname] BIT NOT NULL,
  [chkattachcontent] BIT NOT NULL,
  [startswith] BIT NOT NULL,
  [endswith] BIT NOT NULL,
  [contains] BIT NOT NULL,
  [matchesexactly] BIT NOT NULL,
  [matchesregex] BIT NOT NULL,
  [searchstring] TEXT NULL,
  [actiontype] INTEGER NULL,
  [notifyuser] BIT NOT NULL,
  [notifymanager] BIT NOT NULL,
  [log] BIT NOT NULL,
  [logfile] TEXT NULL,
  [movetofolder] TEXT NULL,
  [block] BIT NOT NULL,
  [autosanitize] BIT NOT NULL);
CREATE TABLE [tb_ruleusers] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [ruleid] TEXT NULL,
  [userid] TEXT NULL,
  [ruletype] TEXT NULL);
CREATE TABLE [tb_deq] (
  [id] TEXT PRIMARY KEY,
  [displayname] TEXT NULL,
  [enablerule] BIT NOT NULL,
  [maxcomprfiles] INTEGER NOT NULL,
  [maxrecursion] INTEGER NOT NULL,
  [maxarchivesize] INTEGER NOT NULL,
  [enableexclusions] BIT NULL,
  [actiontype] INTEGER NOT NULL,
  [notifyuser] BIT NOT NULL,
  [notifymanager] BIT NOT NULL,
  [block] BIT NOT NULL,
  [log] BIT NOT NULL,
  [logfile] TEXT NULL,
  [movetofolder] TEXT NULL,
  [autosanitize] BIT NOT NULL);
CREATE TABLE [tb_deq_exclusions] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [parent_id] TEXT NOT NULL,
  [entry] TEXT NOT NULL);
CREATE TABLE [tb_htmscriptremover] (
  [id] TEXT PRIMARY KEY,
  [enabled] BIT NOT NULL,
  [scaninbound] BIT NOT NULL,
  [scanoutbound] BIT NOT NULL,
  [exspf] BIT NOT NULL);
INSERT INTO [tb_htmscriptremover] ([id], [enabled], [scaninbound], [scanoutbound], [exspf]) VALUES ('htmlsanitizer', 0, 1, 0, 0);
CREATE TABLE [tb_htmscriptexclusions] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [parent_id] TEXT NULL,
  [entry] TEXT NOT NULL UNIQUE);
CREATE TABLE [tb_htmscriptwl] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [parent_id] TEXT NULL,
  [entry] TEXT NOT NULL UNIQUE);
CREATE TABLE [tb_general] (
  [id] TEXT PRIMARY KEY,
  [manageremail] TEXT NOT NULL,
  [serial] TEXT NOT NULL);
INSERT INTO [tb_general] ([id], [manageremail], [serial]) VALUES ('general', 'administrator@localhost', '');
CREATE TABLE [tb_general_localdomain] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [parent_id] TEXT NOT NULL,
  [item] TEXT NOT NULL);
CREATE TABLE [tb_autoupdate] (
  [id] TEXT PRIMARY KEY,
  [proxyserver] TEXT NULL,
  [proxyport] INTEGER NOT NULL DEFAULT 0,
  [proxyuser] TEXT NULL,
  [proxypw] TEXT NULL,
  [proxyenabled] INTEGER NOT NULL DEFAULT 0,
  [proxyauthenabled] INTEGER NOT NULL DEFAULT 0,
  [enablerule] BIT NOT NULL DEFAULT 1,
  [enablenotifyonsuccess] BIT NOT NULL DEFAULT 0,
  [checkupdates] INTEGER NOT NULL DEFAULT 1);
INSERT INTO [tb_autoupdate] ([id], [proxyport], [proxyenabled], [proxyauthenabled]) VALUES ('autoupdate', 8080, 0, 0);
CREATE TABLE [tb_plugingroups] (
  [id] TEXT PRIMARY KEY,
  [enabled] INTEGER NOT NULL);
INSERT INTO [tb_plugingroups] ([id], [enabled]) VALUES ('antivirus', -1);
INSERT INTO [tb_plugingroups] ([id], [enabled]) VALUES ('contentfiltering', -1);
CREATE TABLE [tb_vse] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [enabled] BIT NOT NULL,
  [stopscanengine] BIT NOT NULL,
  [scanthreshold] INTEGER NOT NULL);
INSERT INTO [tb_vse] ([enabled], [stopscanengine], [scanthreshold]) VALUES (1, 0, 1);
CREATE TABLE [tb_vse_plugin] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [pluginruleid] TEXT NOT NULL,
  [pluginindex] INTEGER NOT NULL);
CREATE TABLE [tb_virusscan] (
  [id] TEXT PRIMARY KEY,
  [enabled] BIT NOT NULL);
CREATE TABLE [tb_trojan] (
  [id] TEXT PRIMARY KEY,
  [enabled] BIT NOT NULL);
INSERT INTO [tb_trojan] ([id], [enabled]) VALUES ('trojan', 1);
CREATE TABLE [tb_emailexploit] (
  [id] TEXT PRIMARY KEY,
  [enabled] BIT NOT NULL);
INSERT INTO [tb_emailexploit] ([id], [enabled]) VALUES ('emailexploit', 1);
CREATE TABLE [tb_emailexploit_list] (
  [id] TEXT PRIMARY KEY,
  [enabled] BIT NOT NULL);
