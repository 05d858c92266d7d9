/*
 * Reads an NBT server-list file into a small in-memory tag tree, appends server entries whose
 * address isn't already listed, and writes the whole tree back. Merge drives the flow: ReadPayload
 * parses the root compound recursively, Merge finds or creates the "servers" list of compounds and
 * adds entries to it, and WritePayload serializes the tree in the same item order. Numeric and
 * array payloads are kept as their raw big-endian bytes, so those tags are written back exactly as
 * they were read.
 */
namespace MythosLauncher.Core;

using System.Buffers.Binary;
using System.Text;

/// Merges network entries into the game's servers.dat WITHOUT wiping existing
/// servers — real protocol-level NBT: hand-editing a gzip'd binary file doesn't
/// work. Only pulls in addresses not already saved; new entries are written
/// with acceptTextures=1.
public static class ServersDat
{
    public static void Merge(string path, IEnumerable<ServerEntry> wanted)
    {
        // Entries with blank addresses are dropped before any file work, so they never reach the
        // duplicate check.
        var list = wanted.Where(s => !string.IsNullOrWhiteSpace(s.Address)).ToList();
        Comp root;
        if (File.Exists(path))
        {
            using var br = new BinaryReader(File.OpenRead(path));
            // The file must start with a compound tag (id 10); its root name is read and
            // discarded, and an empty name is written back in its place.
            if (br.ReadByte() != 10) throw new InvalidDataException("servers.dat root is not a compound");
            ReadString(br);
            root = (Comp)ReadPayload(br, 10);
        }
        else root = new Comp(new());

        // The list can't change element type in place, so when the entry is
        // empty and not a compound list (a prior write fell through to 0),
        // write a fresh compound list.
        var idx = root.Items.FindIndex(x => x.Name == "servers");
        ListT ls;
        if (idx < 0) { ls = new ListT(10, new()); root.Items.Add(("servers", 9, ls)); }
        else ls = (ListT)root.Items[idx].Payload;
        if (ls.Items.Count == 0 && ls.ElemType != 10)
        {
            ls = new ListT(10, new());
            root.Items[idx < 0 ? ^1 : idx] = ("servers", 9, ls);
        }
        // Keys are the saved ip strings, trimmed and lower-cased; a compound with no ip string
        // contributes an empty key.
        var existing = new HashSet<string>(
            ls.Items.OfType<Comp>().Select(c =>
                (c.Items.FirstOrDefault(i => i.Name == "ip").Item3 as Str)?.Value.Trim().ToLowerInvariant() ?? ""));

        var added = false;
        // HashSet.Add returns false for a key already present, so this skips saved addresses and
        // also repeats within wanted: " Host" after "host" is dropped.
        foreach (var s in list.Where(s => existing.Add(s.Address.Trim().ToLowerInvariant())))
        {
            ls.Items.Add(new Comp(new()
            {
                ("name", 8, new Str(string.IsNullOrWhiteSpace(s.Name) ? s.Address : s.Name)),
                ("ip", 8, new Str(s.Address.Trim())),
                ("acceptTextures", 1, new Prim(1, new byte[] { 1 })),
            }));
            added = true;
        }
        // When the file is missing it is still written, even if the list stays empty, so the
        // method always creates a readable file.
        if (!added && File.Exists(path)) return; // nothing new; leave file untouched

        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms, Encoding.UTF8, true))
        {
            bw.Write((byte)10);
            WriteString(bw, "");
            WritePayload(bw, root);
        }
        // Bytes go to a .tmp sibling first and then replace the target, so the existing file is
        // only overwritten once the full content has been written.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, ms.ToArray());
        File.Move(tmp, path, true);
    }

    // NBT strings are Java's modified UTF-8: NUL as C0 80, a character beyond the BMP as its two surrogates, 3 bytes each
    private static string ReadString(BinaryReader r)
    {
        // The prefix counts encoded bytes, not characters; lead bytes 0xE0 and up start three-byte
        // sequences and 0xC0 to 0xDF two-byte ones, e.g. C0 80 decodes to (0x00)<<6 | 0x00 =
        // U+0000.
        int n = BinaryPrimitives.ReadUInt16BigEndian(r.ReadBytes(2));
        var b = r.ReadBytes(n);
        var sb = new StringBuilder(n);
        for (var i = 0; i < b.Length;)
        {
            int c = b[i++];
            if (c >= 0xE0) c = (c & 0x0F) << 12 | (b[i++] & 0x3F) << 6 | (b[i++] & 0x3F);
            else if (c >= 0xC0) c = (c & 0x1F) << 6 | (b[i++] & 0x3F);
            sb.Append((char)c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Encodes the reverse way: 'é' (U+00E9) gives 0xC0|0xE9&gt;&gt;6 = C3 and 0x80|0x29 = A9; NUL
    /// falls to the two-byte branch because the first test excludes it.
    /// </summary>
    private static void WriteString(BinaryWriter w, string s)
    {
        var b = new List<byte>();
        foreach (var c in s)
            if (c is > '\0' and < '\u0080') b.Add((byte)c);
            else if (c < '\u0800') b.AddRange([(byte)(0xC0 | c >> 6), (byte)(0x80 | c & 0x3F)]);
            else b.AddRange([(byte)(0xE0 | c >> 12), (byte)(0x80 | c >> 6 & 0x3F), (byte)(0x80 | c & 0x3F)]);
        Span<byte> len = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(len, (ushort)b.Count);
        w.Write(len);
        w.Write(b.ToArray());
    }

    private static int ReadInt(BinaryReader r) => BinaryPrimitives.ReadInt32BigEndian(r.ReadBytes(4));

    private static void WriteInt(BinaryWriter w, int v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, v);
        w.Write(b);
    }

    /// <summary>
    /// Dispatches on the NBT tag id: 1 to 6 are fixed-width numbers, 7, 11 and 12 are byte, int and
    /// long arrays, 8 is a string, 9 a list and 10 a compound.
    /// </summary>
    private static Tag ReadPayload(BinaryReader r, byte type)
    {
        switch (type)
        {
            case 1: return new Prim(1, r.ReadBytes(1));
            case 2: return new Prim(2, r.ReadBytes(2));
            case 3: return new Prim(3, r.ReadBytes(4));
            case 4: return new Prim(4, r.ReadBytes(8));
            case 5: return new Prim(5, r.ReadBytes(4));
            case 6: return new Prim(6, r.ReadBytes(8));
            case 7:
            {
                var len = r.ReadBytes(4);
                var count = BinaryPrimitives.ReadInt32BigEndian(len);
                // The 4-byte count is kept in front of the array bytes so WritePayload can emit
                // Raw unchanged.
                return new Prim(7, len.Concat(r.ReadBytes(count)).ToArray());
            }
            case 8: return new Str(ReadString(r));
            case 9:
            {
                var elemType = r.ReadByte();
                var count = ReadInt(r);
                var items = new List<Tag>();
                for (var i = 0; i < count; i++) items.Add(ReadPayload(r, elemType));
                return new ListT(elemType, items);
            }
            case 10:
            {
                var acc = new List<(string, byte, Tag)>();
                // A compound has no count; named children follow until an End tag (type 0).
                while (true)
                {
                    var t = r.ReadByte();
                    if (t == 0) break;
                    var name = ReadString(r);
                    acc.Add((name, t, ReadPayload(r, t)));
                }
                return new Comp(acc);
            }
            case 11:
            {
                var len = r.ReadBytes(4);
                var count = BinaryPrimitives.ReadInt32BigEndian(len);
                return new Prim(11, len.Concat(r.ReadBytes(count * 4)).ToArray());
            }
            case 12:
            {
                var len = r.ReadBytes(4);
                var count = BinaryPrimitives.ReadInt32BigEndian(len);
                return new Prim(12, len.Concat(r.ReadBytes(count * 8)).ToArray());
            }
            default:
                throw new InvalidDataException($"unknown NBT tag {type}");
        }
    }

    private static void WritePayload(BinaryWriter w, Tag t)
    {
        switch (t)
        {
            case Prim p: w.Write(p.Raw); break;
            case Str s: WriteString(w, s.Value); break;
            case ListT l:
                // An empty list is always written with element type 0, whatever ElemType holds.
                w.Write(l.Items.Count == 0 ? (byte)0 : l.ElemType);
                WriteInt(w, l.Items.Count);
                foreach (var e in l.Items) WritePayload(w, e);
                break;
            case Comp c:
                foreach (var it in c.Items)
                {
                    w.Write(it.Type);
                    WriteString(w, it.Name);
                    WritePayload(w, it.Payload);
                }
                w.Write((byte)0);
                break;
        }
    }

    /// <summary>
    /// Compound children are kept as an ordered list of (name, type, payload), so writing preserves
    /// the order in which they were read.
    /// </summary>
    private abstract record Tag;
    private sealed record Prim(byte Type, byte[] Raw) : Tag;
    private sealed record Str(string Value) : Tag;
    private sealed record ListT(byte ElemType, List<Tag> Items) : Tag;
    private sealed record Comp(List<(string Name, byte Type, Tag Payload)> Items) : Tag;
}
