/*
 * Entity for a named tag with an Obs text, linked to many files through a set that starts empty.
 */
namespace PhotoManager
{
    using System.Collections.Generic;

    public class Tag
    {
        public Tag()
        {
            this.Files = new HashSet<File>();
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public string Obs { get; set; }

        public virtual ICollection<File> Files { get; set; }
    }
}
