using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CysaRa.Content
{
    /// <summary>
    /// Finds which of a set of strings a compiled .NET assembly on disk carries as literals, by
    /// reading its user-string heap ("#US") straight from the file, without loading the assembly.
    /// The PE headers lead to the CLR header, that to the metadata root, and the root's stream
    /// list to the heap. Each heap string is a length prefix (one, two or four bytes) followed by
    /// UTF-16LE text and one trailing byte.
    /// </summary>
    internal static class NamesIn
    {
        /// <summary>
        /// The strings from the assembly at `path` that are in the `wanted` set, nothing else.
        /// Anything that does not read as an assembly gives back an empty set.
        /// </summary>
        internal static HashSet<string> Read(string path, HashSet<string> wanted)
        {
            HashSet<string> found = new HashSet<string>(StringComparer.Ordinal);
            if (wanted == null || wanted.Count == 0)
            {
                return found;
            }
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The headers sit at the start of the file, well inside the first 4 KiB.
                byte[] head = Chunk(stream, 0, 4096);
                if (head.Length < 64)
                {
                    return found;
                }
                int nt = I32(head, 60);
                if (nt <= 0 || nt + 24 > head.Length || I32(head, nt) != 0x4550)
                {
                    return found; // Not a PE file.
                }
                int sections = U16(head, nt + 6);
                int opt = U16(head, nt + 20);
                int table = nt + 24;
                // The optional header's data directories start 112 bytes in for PE32+ (magic
                // 0x20b) and 96 bytes in for PE32; the CLR header entry is the fifteenth, 112
                // bytes further on.
                int dir = U16(head, table) == 0x20b ? table + 112 : table + 96;
                int sectionTable = table + opt;
                // A missing CLR entry reads as zero or -1, and Offset turns either into -1, so a
                // native file ends here with an empty set.
                int headerAt = Offset(head, sectionTable, sections, I32(head, dir + 112));
                if (headerAt < 0)
                {
                    return found;
                }
                byte[] raw = Chunk(stream, headerAt, 16); // The CLR header; the metadata's address sits at 8.
                int tableAt = Offset(head, sectionTable, sections, I32(raw, 8));
                if (tableAt < 0)
                {
                    return found;
                }
                byte[] mem = Chunk(stream, tableAt, 1024); // The metadata root and its stream list.
                // A chunk shorter than four bytes reads as -1 here, so a truncated file also
                // stops.
                if (I32(mem, 0) != 0x424A5342)
                {
                    return found; // "BSJB", and not the metadata.
                }
                int heap = I32(mem, 12);
                // The version string's length is rounded up to four; a length of 12 puts the flags
                // at 28 and the stream count at 30.
                int list = 16 + ((heap + 3) & ~3);
                int count = U16(mem, list + 2);
                list += 4;
                // The bound keeps a header's offset and size inside the 1 KiB read; streams listed
                // past it are not looked at.
                for (int i = 0; i < count && list + 8 < mem.Length; i++)
                {
                    int offset = I32(mem, list);
                    int size = I32(mem, list + 4);
                    list += 8;
                    // Each stream header is an offset, a size and a zero-terminated name padded to
                    // four bytes; only the user-string heap is read.
                    int start = list;
                    while (list < mem.Length && mem[list] != 0)
                    {
                        list++;
                    }
                    string name = Encoding.ASCII.GetString(mem, start, list - start);
                    // Skips the name, its zero and the padding: "#US" is three bytes, plus the
                    // zero makes four, so the next header starts four bytes on.
                    list = start + ((list - start + 4) & ~3);
                    if (name != "#US" || size <= 0)
                    {
                        continue;
                    }
                    // Stream offsets count from the metadata root, not from the start of the file.
                    byte[] heapBytes = Chunk(stream, (long)tableAt + offset, size);
                    Strings(heapBytes, 0, heapBytes.Length, wanted, found);
                }
            }
            return found;
        }

        // A region of the file as a byte array, cut short where the file ends.
        private static byte[] Chunk(FileStream stream, long from, int size)
        {
            // An offset past the end gives an empty array, and every reader below treats a short
            // array as "not there".
            if (from < 0 || from >= stream.Length || size <= 0)
            {
                return new byte[0];
            }
            int wanted = (int)Math.Min(size, stream.Length - from);
            byte[] data = new byte[wanted];
            stream.Position = from;
            int got = 0;
            while (got < wanted)
            {
                int n = stream.Read(data, got, wanted - got);
                if (n <= 0)
                {
                    break;
                }
                got += n;
            }
            // Only a file shorter than its headers claim leaves the array short; callers see fewer
            // bytes, never stale zeros.
            if (got < wanted)
            {
                Array.Resize(ref data, got);
            }
            return data;
        }

        private static void Strings(byte[] file, int heap, int size, HashSet<string> wanted, HashSet<string> found)
        {
            int end = Math.Min(file.Length, heap + size);
            int at = heap;
            while (at < end)
            {
                // The prefix follows the compressed-integer rule: 0xxxxxxx is one byte, 10xxxxxx
                // two, 110xxxxx four.
                int head = file[at];
                int len;
                if ((head & 0x80) == 0)
                {
                    len = head;
                    at++;
                }
                else if ((head & 0xC0) == 0x80 && at + 1 < end)
                {
                    len = ((head & 0x3F) << 8) | file[at + 1]; at += 2;
                }
                else if ((head & 0xE0) == 0xC0 && at + 3 < end)
                {
                    len = ((head & 0x1F) << 24) | (file[at + 1] << 16) | (file[at + 2] << 8) | file[at + 3]; at += 4;
                }
                else
                {
                    return; // Not a length prefix, so the heap is not what is being read.
                }
                // The heap's first entry is the single zero byte of the empty string, which only
                // moves the cursor on.
                if (len <= 0)
                {
                    continue;
                }
                if (at + len > end)
                {
                    return;
                }
                // The length counts the trailing flag byte, so 11 bytes hold five UTF-16
                // characters.
                int count = (len - 1) / 2;
                // Strings over 256 characters are stepped over unread, so a wanted string longer
                // than that is never found.
                if (count > 0 && count <= 256)
                {
                    string text = Encoding.Unicode.GetString(file, at, count * 2);
                    if (wanted.Contains(text))
                    {
                        found.Add(text);
                    }
                }
                at += len;
            }
        }

        // A relative virtual address as a place in the file, found through the section table.
        private static int Offset(byte[] head, int table, int sections, int rva)
        {
            if (rva <= 0)
            {
                return -1;
            }
            for (int i = 0; i < sections; i++)
            {
                int at = table + i * 40;
                if (at + 40 > head.Length)
                {
                    return -1;
                }
                int size = I32(head, at + 8);
                int memory = I32(head, at + 12);
                int disk = I32(head, at + 16);
                int file = I32(head, at + 20);
                // A section's span is the larger of its virtual and raw sizes; a hit inside the
                // zero-filled tail maps to a place past the raw data, which Chunk then cuts short
                // or empties.
                if (rva >= memory && rva < memory + Math.Max(size, disk))
                {
                    int inFile = rva - memory + file;
                    return inFile >= 0 ? inFile : -1;
                }
            }
            return -1;
        }

        private static int I32(byte[] file, int at)
        {
            // Out of range gives -1, which every caller takes as absent or invalid rather than as
            // a real value.
            return at < 0 || at + 4 > file.Length
                ? -1
                : file[at] | (file[at + 1] << 8) | (file[at + 2] << 16) | (file[at + 3] << 24);
        }

        private static int U16(byte[] file, int at)
        {
            // Out of range gives 0, so a count read past the buffer loops no times.
            return at < 0 || at + 2 > file.Length ? 0 : file[at] | (file[at + 1] << 8);
        }
    }
}
