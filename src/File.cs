/*
 * A named entry with its size in bytes, which Folder extends with children.
 */
namespace CrimperUpdate
{
    public class File
    {
        public string Name { get; set; }
        public long Bytes { get; set; }
    }
}
