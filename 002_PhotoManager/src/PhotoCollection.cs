/*
 * Holds photo thumbnails loaded from a directory or from a FileList. A directory load is redone
 * whenever Path or Recursive is set, and a FileList load clears the path. Load errors go to
 * Alerts.Debug, and items added before the failure stay in the list.
 */
using CyvaRia;
using PhotoTools;
using System.Collections.ObjectModel;
using System.IO;
using System;

namespace PhotoManager
{
    public class PhotoCollection : ObservableCollection<PhotoThumbnail>
    {
        private string path;
        private bool recursive;

        public PhotoCollection()
        {
        }

        /// <summary>
        /// A call with no arguments binds to the parameterless constructor, so only calls that pass
        /// arguments run Update here.
        /// </summary>
        public PhotoCollection(string path = null, bool recursive = false)
        {
            this.path = path;
            this.recursive = recursive;
            Update();
        }

        public PhotoCollection(FileList fl)
        {
            FromFileList(fl);
        }

        public string Path
        {
            get { return path; }
            set { path = value; Update(); }
        }

        public bool Recursive
        {
            get { return recursive; }
            set { recursive = value; Update(); }
        }

        public void FromFileList(FileList fl)
        {
            Clear();
            // With path now null, a later set of Recursive runs Update and empties the list.
            path = null;
            if (fl == null)
                return;
            try
            {
                // Entries that no longer exist on disk are skipped without notice.
                foreach (var f in fl)
                    if (System.IO.File.Exists(f))
                        Add(new PhotoThumbnail(f));
            }
            catch (Exception e)
            {
                Alerts.Debug(e);
            }
        }

        private void Update()
        {
            Clear();
            // A null, empty or nonexistent directory leaves the collection empty.
            if (string.IsNullOrEmpty(path) || !System.IO.Directory.Exists(path)) return;
            try
            {
                foreach (var f in path.EnumerateFiles(new[] { ".JPG", ".NEF" }, recursive))
                    Add(new PhotoThumbnail(f));
            }
            catch (Exception e)
            {
                Alerts.Debug(e);
            }


        }
    }
}
