/*
 * Database-first Entity Framework context for the photo catalogue that also maps absolute paths to
 * Directory rows. Each row holds one path segment and points to its parent through Parent_id, with
 * 0 marking a root. Lookups split the path on the separator, walk from the root one level per
 * query and cache the result in dirCache by path; the FindOrAdd variants create and save any
 * missing levels. GetFullPath works the other way, climbing parents to rebuild a path, and
 * BuildCache fills the cache for the whole tree up front. SaveChanges also records whether any row
 * was written, which ChangesSaved reports once.
 */
namespace PhotoManager
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Text;

    public class PhotoManagerEntities : DbContext
    {
        private bool changesSaved;
        readonly DirectoryCache dirCache = new DirectoryCache();

        public PhotoManagerEntities()
            : base("name=PhotoManagerEntities")
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Throwing stops Code First from building a model, so the mapping named by the
            // connection string is used instead.
            throw new UnintentionalCodeFirstException();
        }

        public virtual DbSet<Camera> Cameras { get; set; }
        public virtual DbSet<Directory> Directories { get; set; }
        public virtual DbSet<Face> Faces { get; set; }
        public virtual DbSet<File> Files { get; set; }
        public virtual DbSet<Lens> Lenses { get; set; }
        public virtual DbSet<Tag> Tags { get; set; }

        /// <summary>
        /// Read-and-reset flag: it is true if any save wrote rows since the last read, then false
        /// until another save does.
        /// </summary>
        public bool ChangesSaved
        {
            get
            {
                bool ret = this.changesSaved;
                changesSaved = false;
                return ret;
            }
        }

        public override int SaveChanges()
        {
            // With automatic detection off, changes made through the properties are found here, or they are not saved.
            if (!this.Configuration.AutoDetectChangesEnabled) this.ChangeTracker.DetectChanges();
            int ret = base.SaveChanges();
            // Once set, the flag stays true across later saves that write nothing.
            this.changesSaved = this.changesSaved || ret > 0;
            return ret;
        }

        public void ClearDirCache()
        {
            this.dirCache.Clear();
        }

        public Directory FindDirectory(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path can not be empty");
            }

            if (!System.IO.Path.IsPathRooted(path))
            {
                throw new ArgumentException("Must be absolute path: " + path);
            }

            return NoVerifFindDir(path);
        }

        Directory NoVerifFindDir(string path)
        {
            Directory dbDir;

            if (this.dirCache.TryGetDir(path, out dbDir))
            {
                return dbDir;
            }

            // E.g. C:\Photos\2020 splits into C:, Photos and 2020; C: must be a root row, and each
            // following name is looked up under the previous row's Id.
            string[] dirs = path.Split(System.IO.Path.DirectorySeparatorChar);

            foreach (string strDir in dirs)
            {
                long pid = dbDir?.Id ?? 0;
                var dir = Directories.Where(d => d.Name == strDir && d.Parent_id == pid).SingleOrDefault();

                if (dir == null)
                {
                    // Any missing segment means the path is not stored, and nothing is cached for
                    // it.
                    return null;
                }

                dbDir = dir;
            }

            this.dirCache.Add(path, dbDir);

            return dbDir;
        }

        public File FindFile(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path can not be empty");
            }

            if (!System.IO.Path.IsPathRooted(path))
            {
                throw new ArgumentException("Must be absolute path: " + path);
            }

            // The file's folder is looked up without being created, so a file in an unknown folder
            // gives null.
            Directory dir = this.NoVerifFindDir(System.IO.Path.GetDirectoryName(path));

            if (dir == null)
            {
                return null;
            }

            string fileName = System.IO.Path.GetFileName(path);

            return Files.Where(f => f.Directory_id == dir.Id && f.Name == fileName).SingleOrDefault();
        }

        public Directory FindOrAddDirectory(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path can not be empty");
            }

            if (!System.IO.Path.IsPathRooted(path))
            {
                throw new ArgumentException("Must be absolute path: " + path);
            }

            Directory dbDir;

            if (this.dirCache.TryGetDir(path, out dbDir))
            {
                return dbDir;
            }

            // The first loop stops at the first segment that has no row, leaving i at that segment
            // and dbDir at its deepest stored ancestor.
            string[] dirs = path.Split(Path.DirectorySeparatorChar);
            int i = 0;

            for (; i < dirs.Length; i++)
            {
                string name = dirs[i];
                long pid = dbDir?.Id ?? 0;
                Directory dir = Directories.Where(d => d.Name == name && d.Parent_id == pid).SingleOrDefault();

                if (dir == null)
                {
                    break;
                }

                dbDir = dir;
            }

            if (i == dirs.Length)
            {
                this.dirCache.Add(path, dbDir);

                return dbDir;
            }

            for (; i < dirs.Length; i++)
            {
                long pid = dbDir?.Id ?? 0;
                dbDir = new Directory
                {
                    Name = dirs[i],
                    Parent_id = pid,
                    Added_date = DateTime.Now
                };

                this.Directories.Add(dbDir);
                // Saving each level gives the new row its Id before the next level uses it as
                // Parent_id.
                this.SaveChanges();
            }

            this.dirCache.Add(path, dbDir);

            return dbDir;
        }

        public File FindOrAddFile(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path can not be empty");
            }

            // FindOrAddDirectory checks that the folder part is absolute and may save new folders
            // here, but the new File is only added and is written by the caller's next
            // SaveChanges.
            Directory dir = this.FindOrAddDirectory(System.IO.Path.GetDirectoryName(path));
            string fileName = System.IO.Path.GetFileName(path);

            File ent = this.Files.Where(f => f.Directory_id == dir.Id && f.Name == fileName).SingleOrDefault();

            if (ent != null)
            {
                return ent;
            }

            ent = new File
            {
                Directory_id = dir.Id,
                Name = fileName
            };

            this.Files.Add(ent);

            return ent;
        }

        string GetFullPath(Directory d)
        {
            string path;

            if (d.Parent_id == 0)
            {
                return d.Name;
            }

            if (this.dirCache.TryGetPath(d.Id, out path))
            {
                return path;
            }

            var ret = new StringBuilder(d.Name);
            Directory pd = d;

            do
            {
                // Each pass queries the parent and prepends its name and a separator, so 2020
                // under Photos under the root C: becomes C:\Photos\2020.
                pd = this.Directories.Single(x => x.Id == pd.Parent_id);
                ret.Insert(0, System.IO.Path.DirectorySeparatorChar);
                ret.Insert(0, pd.Name);
            } while (pd.Parent_id != 0);

            path = ret.ToString();
            this.dirCache.Add(path, d);

            return path;
        }

        public string GetFullPath(File f)
        {
            return Path.Combine(this.GetFullPath(f.Directory), f.Name);
        }

        public IEnumerable<string> GetValidFaces()
        {
            // The names come back sorted and in a list, so the query runs once, here.
            return this.Faces.OrderBy(x => x.Name).Select(x => x.Name).ToList();
        }

        public void BuildCache()
        {
            this.dirCache.Clear();

            foreach (Directory d in Directories.Where(x => x.Parent_id == 0))
            {
                this.dirCache.Add(d.Name, d);
            }

            // Roots are cached first. Ordering children by Parent_id puts each parent ahead of its
            // children when ids grow down the tree, as FindOrAddDirectory creates them; otherwise
            // the parent path is missing and building stops with an exception.
            foreach (Directory d in this.Directories.Where(x => x.Parent_id > 0).OrderBy(x => x.Parent_id))
            {
                string parPath;

                if (!this.dirCache.TryGetPath(d.Parent_id.Value, out parPath))
                {
                    throw new InvalidOperationException($"missing parent directory for {d.Name} while building cache");
                }

                this.dirCache.Add(parPath + Path.DirectorySeparatorChar + d.Name, d);
            }
        }
    }
}
