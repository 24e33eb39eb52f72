/*
 * Checks a character save by reading its layout field by field, and wraps a stored character
 * record into a file that checks itself on the way back. TryRead steps through the data with a
 * ZPackage, checking version ranges, list counts and float values, and fills a Summary; a read
 * past the end, or a helper that throws, becomes a problem string. Pack writes the record into a
 * ZPackage and frames it with a marker, format number, length and hash. TryUnpack undoes those
 * steps, compares the hash and then runs TryRead on the inner character data, so a file is
 * returned only when both layers pass.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
namespace CysaRa.Content
{
    /// <summary>
    /// Checks character data and packs it, with a checksum, into a file of its own.
    /// </summary>
    internal static class ServerCharacterData
    {
        /// <summary>
        /// TryRead refuses data above this size before reading anything.
        /// </summary>
        internal const int MaxBytes = 400000;

        // The newest version this reads in full, and the oldest it accepts. Data from a later version
        // is read only at its opening and is not marked fully checked; data from before the oldest is
        // refused.
        private const int NewestKnownVersion = 33;
        private const int OldestCheckedVersion = 25;

        // The largest count taken for any list in the data.
        private const int MaxCount = 20000;

        private const string Magic = "MPCH";
        private const int FileVersion = 1;

        /// <summary>
        /// TryRead fills this. On the newer-version path only Version and FullyChecked are set, so
        /// the counts and looks keep their defaults and HasLooks stays false.
        /// </summary>
        internal sealed class Summary
        {
            public int Version; public bool FullyChecked;
            public int Items, Skills; public Vector3 SkinColor, HairColor; public int Model;
            public bool HasLooks;
            public string Beard = "", Hair = "";
        }

        /// <summary>
        /// Reads the character data and yields a summary of it. Returns false with a problem to report
        /// when the data cannot be taken.
        /// </summary>
        internal static bool TryRead(byte[] data, out Summary summary, out string problem)
        {
            summary = null;
            problem = null;
            // Input under 8 bytes is refused before any read. A shorter body found later throws
            // and is caught below.
            if (data == null || data.Length < 8) { problem = "empty character data"; return false; }
            if (data.Length > MaxBytes) { problem = "character data is " + data.Length + " bytes, more than the limit of " + MaxBytes; return false; }

            Summary s = new Summary();
            try
            {
                ZPackage pkg = new ZPackage(data);
                s.Version = pkg.ReadInt();
                if (s.Version < 2 || s.Version > 1000) { problem = "character data has an unreadable version " + s.Version; return false; }

                // Versions 34 to 1000 take this branch. Only two floats are read after the
                // version, each must pass Sane, and the rest of the bytes are left unread.
                if (s.Version > NewestKnownVersion)
                {
                    // Only the two values at the opening are checked; the rest is not.
                    float armor = pkg.ReadSingle(), cold = pkg.ReadSingle();
                    if (!Sane(armor) || !Sane(cold)) { problem = "character data from a newer game version has impossible health values"; return false; }
                    s.FullyChecked = false;
                    summary = s;
                    return true;
                }
                // With versions 2 to 24 refused here, the code below handles only 25 to 33.
                if (s.Version < OldestCheckedVersion) { problem = "character data uses an old game format (" + s.Version + ") this check does not read"; return false; }

                int version = s.Version;
                // Float throws on NaN or infinity, and the catch turns that into a problem. The
                // bool that follows is present only in versions 25 to 27.
                Float(pkg); Float(pkg); Float(pkg);
                if (version < 28) pkg.ReadBool();
                Float(pkg);
                pkg.ReadString();
                Float(pkg);

                // Inventory: the item format version, then one item at a time.
                int itemVersion = pkg.ReadInt();
                // Only item formats from 108 to 200 are read. Any other value stops the check,
                // since the item layout below depends on it.
                if (itemVersion < 108 || itemVersion > 200) { problem = "inventory uses an item format (" + itemVersion + ") this check does not read"; return false; }
                // The item count is an unsigned short, so its width caps it at 65535, not Count.
                int items = pkg.ReadUShort();
                for (int i = 0; i < items; i++)
                {
                    pkg.ReadInt();
                    pkg.ReadByte();
                    pkg.ReadByte(); pkg.ReadByte();
                    // Each set bit in this byte adds its own reads in the order tested. If the
                    // order changes, every later field is read out of place.
                    byte flags = pkg.ReadByte();
                    if ((flags & 4) != 0) pkg.ReadUShort();
                    if ((flags & 8) != 0) pkg.ReadUShort();
                    if ((flags & 16) != 0) pkg.ReadInt();
                    if ((flags & 32) != 0) { pkg.ReadLong(); pkg.ReadString(); }
                    if ((flags & 64) != 0) pkg.ReadInt();
                    // Bit 128 brings a counted list of string pairs. Without it the item has none.
                    int gains = (flags & 128) != 0 ? pkg.ReadNumItems() : 0;
                    for (int g = 0; g < gains; g++) { pkg.ReadString(); pkg.ReadString(); }
                    if (itemVersion >= 109 || itemVersion == 107) pkg.ReadByte();
                }
                s.Items = items;

                Strings(pkg);
                int eventCount = Count(pkg);
                for (int i = 0; i < eventCount; i++) { pkg.ReadString(); pkg.ReadInt(); }
                Strings(pkg);
                // Every version reaching this point is at least 25, so this test holds and the
                // list is read.
                if (version < 19 || version >= 21) Strings(pkg);
                Strings(pkg); Strings(pkg);
                // Later versions have already returned, so this runs for versions 31 and 33, which
                // hold a string list. Versions 25 to 30 and 32 hold a list of ints instead.
                if (version >= NewestKnownVersion || version == 31) Strings(pkg);
                else for (int c = Count(pkg); c > 0; c--) pkg.ReadInt();
                Pairs(pkg);

                s.Beard = pkg.ReadString() ?? "";                   // appearance
                s.Hair = pkg.ReadString() ?? "";
                s.SkinColor = pkg.ReadVector3();
                s.HairColor = pkg.ReadVector3();
                s.Model = pkg.ReadInt();
                // HasLooks becomes true only on this full-read path, after the five appearance
                // fields are taken.
                s.HasLooks = true;

                int foods = Count(pkg);
                for (int i = 0; i < foods; i++) { pkg.ReadString(); pkg.ReadSingle(); }

                int skillsVersion = pkg.ReadInt();
                int skills = Count(pkg);
                // Each skill has an int and a float, plus a second float when the skills version
                // is 2 or more.
                for (int i = 0; i < skills; i++) { pkg.ReadInt(); pkg.ReadSingle(); if (skillsVersion >= 2) pkg.ReadSingle(); }
                s.Skills = skills;

                Pairs(pkg);
                pkg.ReadSingle();
                pkg.ReadSingle(); pkg.ReadSingle();

                // Like the list choice above, this runs only for 31 and 33. The length is bounded
                // by the data's own size, so a corrupt value cannot ask for more bytes than exist.
                if (version >= NewestKnownVersion || version == 31)            // the build menu block
                {
                    int blockSize = pkg.ReadInt();
                    if (blockSize < 0 || blockSize > data.Length) { problem = "character data has a broken build menu block"; return false; }
                    pkg.ReadByteArray(blockSize);
                }

                // Every byte must be used up. A layout mismatch that happens not to throw still
                // fails here, for example when 3 bytes are left over.
                if (pkg.GetPos() != data.Length) { problem = "character data has " + (data.Length - pkg.GetPos()) + " unexpected bytes at the end"; return false; }
                s.FullyChecked = true;
                summary = s;
                return true;
            }
            catch (Exception e)
            {
                // Only the exception's type name goes into the problem text.
                problem = "character data could not be read (" + e.GetType().Name + ")";
                return false;
            }
        }

        /// <summary>
        /// The range is from -1 included to 1000000 excluded. So -1 passes, while -1.5 and 1000000
        /// fail.
        /// </summary>
        private static bool Sane(float f) { return !float.IsNaN(f) && !float.IsInfinity(f) && f >= -1f && f < 1000000f; }

        private static void Float(ZPackage pkg) { float f = pkg.ReadSingle(); if (float.IsNaN(f) || float.IsInfinity(f)) throw new System.IO.InvalidDataException("impossible value"); }

        /// <summary>
        /// A negative count, or one over 20000, throws rather than driving a long loop.
        /// </summary>
        private static int Count(ZPackage pkg) { int n = pkg.ReadInt(); if (n < 0 || n > MaxCount) throw new System.IO.InvalidDataException("impossible count"); return n; }

        private static void Strings(ZPackage pkg) { for (int n = Count(pkg); n > 0; n--) pkg.ReadString(); }

        private static void Pairs(ZPackage pkg) { for (int n = Count(pkg); n > 0; n--) { pkg.ReadString(); pkg.ReadString(); } }

        /// <summary>
        /// The stored record as a file of its own, with a checksum so a file cut short or edited is
        /// refused rather than taken.
        /// </summary>
        internal static byte[] Pack(Stored stored)
        {
            ZPackage inner = new ZPackage();
            inner.Write(stored.Name ?? "");
            inner.Write(stored.Id ?? "");
            inner.Write(stored.SavedUtcTicks);
            inner.Write(stored.Data ?? new byte[0]);
            // The record is the name, id, ticks and data in that order. TryUnpack reads them back
            // in the same order.
            byte[] record = inner.GetArray();

            byte[] hash = inner.GenerateHash();
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(ms))
                {
                    w.Write(Magic); w.Write(FileVersion);
                    // BinaryWriter writes byte arrays with no length prefix. The lengths written
                    // before the record and the hash tell TryUnpack how many bytes to take.
                    w.Write(record.Length); w.Write(record);        // the record's length, then the record itself
                    w.Write(hash.Length); w.Write(hash);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The file back as the stored record, or false with a problem for the log.
        /// </summary>
        internal static bool TryUnpack(byte[] file, out Stored stored, out string problem)
        {
            stored = null; problem = null;
            try
            {
                using (MemoryStream ms = new MemoryStream(file))
                using (BinaryReader r = new BinaryReader(ms))
                {
                    // The marker is read as a length-prefixed string, matching how Pack wrote it.
                    if (r.ReadString() != Magic) { problem = "not a CysaRa character file"; return false; }
                    int version = r.ReadInt32();
                    if (version != FileVersion) { problem = "character file version " + version + " is not one this CysaRa reads"; return false; }

                    int storedLength = r.ReadInt32();
                    // The claimed length must lie between 0 and the file's size. ReadBytes then
                    // returns fewer bytes if the stream ends early, which the next check catches.
                    if (storedLength < 0 || storedLength > file.Length) { problem = "character file is cut short"; return false; }
                    byte[] raw = r.ReadBytes(storedLength);
                    int hashLength = r.ReadInt32();
                    // The hash length must be from 1 to 256.
                    if (raw.Length != storedLength || hashLength <= 0 || hashLength > 256) { problem = "character file is cut short"; return false; }
                    byte[] hash = r.ReadBytes(hashLength);

                    ZPackage pkg = new ZPackage(raw);
                    // The hash is recomputed over a package built from the record bytes, and any
                    // difference refuses the file before its fields are read.
                    if (!Enumerable.SequenceEqual(hash, pkg.GenerateHash())) { problem = "character file does not match its checksum"; return false; }
                    Stored found = new Stored();
                    found.Name = pkg.ReadString();
                    found.Id = pkg.ReadString();
                    found.SavedUtcTicks = pkg.ReadLong();
                    found.Data = pkg.ReadByteArray();
                    Summary summary;
                    // The character data is checked again even when the checksum matches.
                    // TryRead's problem text is passed on as is, and no record is returned.
                    if (!TryRead(found.Data, out summary, out problem)) return false;
                    stored = found; return true;
                }
            }
            catch (Exception e) { problem = "character file could not be read (" + e.GetType().Name + ")"; return false; }
        }

        /// <summary>
        /// Pack writes these fields and TryUnpack reads them back. Pack writes empty values in
        /// place of null fields.
        /// </summary>
        internal sealed class Stored
        {
            public string Name = "", Id = "";
            public long SavedUtcTicks;
            public byte[] Data;
        }
    }
}
