/*
 * Pairs the path of a file on disk with its database File record and its camera and lens names,
 * plus an IsNew flag.
 */
namespace PhotoManager
{
    internal class DiskFileToDbMapper
    {
        public string Path { get; set; }
        public File DbFile { get; set; }
        public bool IsNew { get; set; }
        public string Camera { get; set; }
        public string Lens { get; set; }

        public DiskFileToDbMapper()
        {
            IsNew = false;
            DbFile = null;
        }
    }
}
