/*
 * Checks that Folder.GetListOfFilesWithPaths flattens a nested tree into plain files named by
 * their path from the root.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CrimperUpdate.Tests
{
    public class FolderTests
    {
        [Fact]
        public void GetListOfFilesWithPathsNamesEveryFileByItsPathFromTheRoot()
        {
            var root = new Folder
            {
                Files = new List<File>
                {
                    new Folder
                    {
                        // A name that already contains a backslash is kept whole and used as a
                        // single prefix.
                        Name = "AppUpdates\\Android",
                        Files = new List<File>
                        {
                            new Folder { Name = "ECrimp", Files = new List<File> { new File { Name = "kestrova.apk", Bytes = 7 } } },
                            new File { Name = "notes.txt", Bytes = 3 },
                        }
                    },
                    new Folder { Name = "Empty" },
                }
            };

            // The root's own Name is unset and does not appear in the paths, and the empty folder
            // contributes nothing. Files keep the depth-first order of the Files lists.
            var files = root.GetListOfFilesWithPaths();

            Assert.Equal(new[] { "AppUpdates\\Android\\ECrimp\\kestrova.apk", "AppUpdates\\Android\\notes.txt" }, files.Select(f => f.Name));
            Assert.Equal(new long[] { 7, 3 }, files.Select(f => f.Bytes));
            // Every entry is a new plain File, so no Folder objects leak into the result.
            Assert.DoesNotContain(files, f => f is Folder);
        }
    }
}
