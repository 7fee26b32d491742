using System;
using System.Collections.Generic;

namespace PhotoTools
{
    /// <summary>
    /// Full paths of photos, each once; paths are compared ignoring case, as Windows does.
    /// </summary>
    public class FileList : HashSet<string>
    {
        public FileList() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public FileList(IEnumerable<string> paths) : base(paths, StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
