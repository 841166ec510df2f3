// Stand-in for the jump-list reading library (not served). An automatic destinations file is a
// compound file; its DestList stream lists the application's recent files. Only that list is read.
using System.IO;
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var stream = root.OpenStream("DestList");
            var destList = new byte[stream.Length];
            stream.ReadExactly(destList);
            DestListEntries = ReadDestList(destList);
        }

        public IReadOnlyList<DestListEntry> DestListEntries { get; }

        /// <summary>
        /// A 32-byte header (format version, entry count) and the entries. An entry keeps its last
        /// use (FILETIME) at byte 100 and its path (UTF-16, length first) at byte 112 in version 1;
        /// later versions put the path at byte 128 and end each entry with 4 more bytes.
        /// </summary>
        private static List<DestListEntry> ReadDestList(byte[] destList)
        {
            var version = BitConverter.ToInt32(destList, 0);
            var count = BitConverter.ToInt32(destList, 4);
            var (pathOffset, trailer) = version == 1 ? (112, 0) : (128, 4);
            var entries = new List<DestListEntry>();
            for (int i = 0, offset = 32; i < count; i++)
            {
                var lastModified = DateTime.FromFileTimeUtc(BitConverter.ToInt64(destList, offset + 100));
                var pathLength = BitConverter.ToUInt16(destList, offset + pathOffset);
                entries.Add(new DestListEntry(Encoding.Unicode.GetString(destList, offset + pathOffset + 2, pathLength * 2), lastModified));
                offset += pathOffset + 2 + pathLength * 2 + trailer;
            }
            return entries;
        }
    }

    public class DestListEntry
    {
        public DestListEntry(string path, DateTime lastModified)
        {
            Path = path;
            LastModified = lastModified;
        }

        public string Path { get; }
        public DateTime LastModified { get; }
    }
}
