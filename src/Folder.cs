using System.Collections.Generic;

namespace CrimperUpdate
{
    public class Folder : File
    {
        public List<File> Files { get; set; }

        public Folder()
        {
            Files = new List<File>();
        }

        /// <summary>
        /// Every file below this folder, at any depth, named by its path from the FTP root ("\\" between names).
        /// This folder's own name is not part of the paths.
        /// </summary>
        public List<File> GetListOfFilesWithPaths()
        {
            var output = new List<File>();
            foreach (File file in Files)
            {
                var folder = file as Folder;
                if (folder == null)
                {
                    output.Add(new File { Name = file.Name, Bytes = file.Bytes });
                    continue;
                }

                foreach (File child in folder.GetListOfFilesWithPaths())
                {
                    output.Add(new File { Name = folder.Name + "\\" + child.Name, Bytes = child.Bytes });
                }
            }
            return output;
        }
    }
}
