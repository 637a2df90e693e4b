#!/usr/bin/env bash
# Creates the product's databases from the schemas beside this script, in the folder given (the folder that
# ProductSettings.xml's MEProductFolder and ProductFolder point into, bin/Debug/Product beside ML.Svc.exe):
# antispam/config.mdb, antispam/Data/ControlLists.sdf, emailsecurity/Data/avapicfg.mdb, emailsecurity/Data/userlist.mdb.
# The .sdf and .mdb files are SQLite databases, which the SQL Server Compact and Jet stand-ins open. An existing
# database is kept as it is.
set -eu
schemas="$(cd "$(dirname "$0")" && pwd)"
root="${1:?usage: create-databases.sh <folder>}"

create() {
  mkdir -p "$root/$1"
  [ -e "$root/$1/$2" ] || sqlite3 "$root/$1/$2" < "$schemas/$2.sql"
}

create antispam config.mdb
create antispam/Data ControlLists.sdf
create emailsecurity/Data avapicfg.mdb
create emailsecurity/Data userlist.mdb
# The mail templates the configuration sync serves and takes (CHelper.GetTemplatesPath: <SuiteFolder>/Templates).
mkdir -p "$root/Templates"
