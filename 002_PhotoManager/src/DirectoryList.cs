/*
 * Keeps the list of watched directories as a bindable collection, loaded on construction from
 * WatchDirectories.lst in the user directory with one path per line. Save writes the current items
 * back to that file, replacing its previous contents.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace PhotoManager
{
    public class DirectoryList : ObservableCollection<string>
    {
        private readonly string path = Path.Combine(App.UserDirectory, "WatchDirectories.lst");

        public DirectoryList()
        {
            Load();
        }

        public void Load()
        {
            // Clearing first means a repeated Load replaces the entries and does not append a
            // second copy of each.
            if (Count > 0)
            {
                Clear();
            }

            if (System.IO.File.Exists(path))
            {
                using (var reader = new StreamReader(path))
                {
                    while (!reader.EndOfStream)
                    {
                        Add(reader.ReadLine());
                    }
                }
            }
        }

        public void Save()
        {
            using (var writer = new StreamWriter(path))
            {
                foreach (string directory in Items)
                {
                    writer.WriteLine(directory);
                }
            }
        }
    }
}
