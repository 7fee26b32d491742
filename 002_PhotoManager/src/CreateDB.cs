/*
 * Builds, upgrades and maintains the SQLite schema for the photo catalogue: directories, files,
 * cameras, lenses, faces and tags, plus tables that map files to faces and tags. Each public
 * method opens its own DbOperationsSqlite connection, runs a fixed list of SQL strings in array
 * order and disconnects, so the methods share no state beyond the static command arrays. Create is
 * meant for a new database file, Upgrade for an existing one, and Cleanup for routine upkeep.
 */
using System;
using System.IO;
using CyvaRia;

namespace PhotoManager
{
    public static class CreateDB
    {
        #region --------------------- Methods -------------------
        /// <summary>
        /// Creates the parent folder if needed, creates the database file, then runs every
        /// statement in CreateCommands in order.
        /// </summary>
        public static void Create(string dbPath)
        {
            string directory = Path.GetDirectoryName(dbPath);
            // GetDirectoryName returns null for a root path such as "C:\", which has no folder
            // that could hold a file.
            if (directory == null)
            {
                throw new ArgumentException("Invalid path: + " + dbPath);
            }

            if (!System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            // The file is created first so that the connection opened on the next line has a
            // database to attach to.
            DbOperationsSqlite.CreateDB(dbPath);
            var dbOper = new DbOperationsSqlite(DbOperationsSqlite.BuildConnectionString(dbPath, false, ""));
            // Each statement must succeed in turn, because every index statement expects the table
            // created just before it.
            foreach (string command in CreateCommands)
            {
                dbOper.Execute(command);
            }
            dbOper.Disconnect();
        }


        /// <summary>
        /// Applies UpgradeCommands1 to an existing database, at most once, using the presence of a
        /// table as the marker.
        /// </summary>
        public static void Upgrade(string dbPath)
        {
            // With the current single empty command the method returns here and touches nothing.
            if (UpgradeCommands1.Length == 0 ||
                (UpgradeCommands1.Length == 1 && string.IsNullOrEmpty(UpgradeCommands1[0]))
                )
            {
                return;
            }

            var dbOper = new DbOperationsSqlite(DbOperationsSqlite.BuildConnectionString(dbPath, false, ""));
            // sqlite_master lists every schema object, so an empty result means no table with that
            // exact name exists yet.
            string table = dbOper.GetElement("select name from sqlite_master where type='table' and name='TABLE_NAME'");
            if (string.IsNullOrEmpty(table))
            {
                foreach (string command in UpgradeCommands1)
                {
                    dbOper.Execute(command);
                }
            }
            dbOper.Disconnect();
        }


        /// <summary>
        /// Removes directory rows that neither hold files nor act as a parent, compacts the file,
        /// and can rebuild the name indexes.
        /// </summary>
        public static void Cleanup(string dbPath, bool reindex = false)
        {
            var dbOper = new DbOperationsSqlite(DbOperationsSqlite.BuildConnectionString(dbPath, false, ""));
            // A row survives if any file points to it or any directory names it as parent, so a
            // folder that only contains subfolders is kept.
            const string deleteEmptyDirs = "delete from directories where id not in (select distinct directory_id from files) " +
                                           "and id not in (select distinct parent_id from directories)";

            dbOper.Execute(deleteEmptyDirs);
            // VACUUM rebuilds the database file so that space freed by deleted rows is returned to
            // the disk.
            dbOper.Execute("vacuum");

            // Reindexing runs after the vacuum and is off by default, because dropping and
            // recreating six indexes costs more than the cleanup alone.
            if (reindex)
            {
                foreach (string command in ReindexCommands)
                {
                    dbOper.Execute(command);
                }
            }
            dbOper.Disconnect();
        }
        #endregion

        #region --------------------- Commands ------------------

        /// <summary>
        /// Tables come before their own indexes. Names use NOCASE, so the unique indexes treat
        /// "Beach" and "beach" as one value. In SQLite, NULL values count as distinct in a unique
        /// index, so directories with a null Parent_id are not held unique by name. Cascades on
        /// Files and the map tables take effect only while foreign key enforcement is on for the
        /// connection.
        /// </summary>
        private static readonly string[] CreateCommands =
        {
            "create table Directories\r\n" +
            "(\r\n" +
            "    Id integer not null primary key autoincrement,\r\n" +
            "    Name varchar(250) not null collate NOCASE,\r\n" +
            "    Parent_id integer,\r\n" +
            "    Added_date datetime default (DATETIME('now'))\r\n" +
            ")",
            "create index directories_name on directories (name)",
            "create index directories_parent_id on directories (parent_id)",
            "create unique index directories_name_parent_id on directories (name, parent_id)",

            "create table Cameras\r\n" +
            "(\r\n" +
            "    Id integer not null primary key autoincrement,\r\n" +
            "    Name varchar(200) not null collate NOCASE,\r\n" +
            "    Focal_length_coef real not null default 0,\r\n" +
            "    Obs text\r\n" +
            ")",
            "create unique index cameras_name on cameras (name)",

            "create table Lenses\r\n" +
            "(\r\n" +
            "    Id integer not null primary key autoincrement,\r\n" +
            "    Name varchar(200) not null collate NOCASE,\r\n" +
            "    Min_focal_length int not null default 0,\r\n" +
            "    Max_focal_length int not null default 0,\r\n" +
            "    Obs text\r\n" +
            ")",
            "create unique index lenses_name on lenses (name)",

            "create table Files\r\n" +
            "(\r\n" +
            "    Id integer not null primary key autoincrement,\r\n" +
            "    Name varchar(250) not null collate NOCASE,\r\n" +
            "    Directory_id integer not null references directories (id) on update cascade on delete cascade,\r\n" +
            "    Rating tinyint not null default 0,\r\n" +
            "    Creation_date datetime,\r\n" +
            "    File_date datetime,\r\n" +
            "    Gps varchar(100),\r\n" +
            "    Camera_id integer references cameras (id) on update cascade,\r\n" +
            "    Lens_id integer references lenses (id) on update cascade,\r\n" +
            "    Orientation tinyint,\r\n" +
            "    Width int,\r\n" +
            "    Height int,\r\n" +
            "    Exposure real,\r\n" +
            "    Fnumber real,\r\n" +
            "    Iso int,\r\n" +
            "    Flash bit,\r\n" +
            "    Focal_length real,\r\n" +
            "    Focal_length_35 real,\r\n" +
            "    Filesize bigint,\r\n" +
            "    ScanedForFaces bit not null default 0,\r\n" +
            "    HasFaces bit,\r\n" +
            "    Crc varchar(80),\r\n" +
            "    Obs text\r\n" +
            ")",
            "create index files_name on files (name)",
            "create index files_directory_id on files (directory_id)",
            "create index files_crc on files (crc)",
            "create unique index files_name_directory_id on files (name, directory_id)",

            "create table Faces\r\n" +
            "(\r\n" +
            "    Id integer not null primary key autoincrement,\r\n" +
            "    Name varchar(200) not null collate NOCASE,\r\n" +
            "    Obs text\r\n" +
            ")",
            "create unique index faces_name on faces (name)",

            "create table Tags\r\n" +
            "(\r\n" +
            "    Id integer not null primary key autoincrement,\r\n" +
            "    Name varchar(200) not null collate NOCASE,\r\n" +
            "    Obs text\r\n" +
            ")",
            "create unique index tags_name on tags (name)",

            "create table File_face_map\r\n" +
            "(\r\n" +
            "    File_id integer not null references files (id) on update cascade on delete cascade,\r\n" +
            "    Face_id integer not null references faces (id) on update cascade on delete cascade,\r\n" +
            "    primary key (file_id, face_id)\r\n" +
            ")",
            "create index file_face_map_file_id on file_face_map (file_id)",
            "create index file_face_map_face_id on file_face_map (face_id)",

            "create table File_tag_map\r\n" +
            "(\r\n" +
            "    File_id integer not null references files (id) on update cascade on delete cascade,\r\n" +
            "    Tag_id integer not null references tags (id) on update cascade on delete cascade,\r\n" +
            "    primary key (file_id, tag_id)\r\n" +
            ")",
            "create index file_tag_map_file_id on file_tag_map (file_id)",
            "create index file_tag_map_tag_id on file_tag_map (tag_id)"
        };



        /// <summary>
        /// Upgrade treats an empty array, or an array holding one empty string, as having nothing
        /// to apply.
        /// </summary>
        private static readonly string[] UpgradeCommands1 =
        {
            ""
        };



        /// <summary>
        /// All drops run before any create, and "if exists" lets the drops pass on a database that
        /// lacks one of the indexes. A unique index cannot be recreated while two rows share a
        /// name, for example two tags "Beach" and "beach".
        /// </summary>
        private static readonly string[] ReindexCommands =
        {
            "drop index if exists directories_name",
            "drop index if exists cameras_name",
            "drop index if exists lenses_name",
            "drop index if exists files_name",
            "drop index if exists faces_name",
            "drop index if exists tags_name",
            
            "create index directories_name on directories (name)",
            "create unique index cameras_name on cameras (name)",
            "create unique index lenses_name on lenses (name)",
            "create index files_name on files (name)",
            "create unique index faces_name on faces (name)",
            "create unique index tags_name on tags (name)"
        };
        #endregion
    }
}
