-- userlist.mdb (Jet): the users of SMTP mode. Folder: <ProductFolder>/Data.
-- Each statement ends with ";" at the end of a line.
CREATE TABLE [usertable] (
  [id] TEXT PRIMARY KEY,
  [mail] TEXT NOT NULL UNIQUE);
