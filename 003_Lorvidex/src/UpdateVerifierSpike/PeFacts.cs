using System;
using System.Collections.Generic;
using System.Text;

namespace Lorvidex.UpdateVerifierSpike {
internal sealed class PeFacts {
    internal ushort Machine;
    internal bool HasEmbeddedSignature;
    internal Version Version;
    internal string ProductName;
    internal int FirstSectionRaw;
    internal int ProductStringOffset;
    byte[] bytes;
    readonly List<int> versions = new List<int>();
    int sections, sectionCount, resourceBase, resourceSize;

    internal static PeFacts Read(byte[] bytes) { var result = new PeFacts { bytes = bytes }; result.Parse(); return result; }
    void Parse() {
        if (U16(0) != 0x5A4D) throw new Refusal("NotPortableExecutable");
        int pe = ToInt(U32(60));
        if (pe < 64 || U32(pe) != 0x00004550) throw new Refusal("InvalidPeHeader");
        Machine = U16(pe + 4); sectionCount = U16(pe + 6); int optionalSize = U16(pe + 20); int optional = pe + 24;
        if (sectionCount < 1 || sectionCount > 96 || optionalSize < 96) throw new Refusal("InvalidPeHeader");
        ushort magic = U16(optional);
        if (magic != 0x10B && magic != 0x20B) throw new Refusal("InvalidPeHeader");
        if ((Machine == 0x014C && magic != 0x10B) || ((Machine == 0xAA64 || Machine == 0x8664) && magic != 0x20B))
            throw new Refusal("InvalidPeMachine");
        int table = optional + (magic == 0x20B ? 112 : 96);
        if (U32(table - 4) < 5 || optionalSize < table - optional + 40) throw new Refusal("InvalidPeDirectories");
        sections = optional + optionalSize; Bounds(sections, sectionCount * 40);
        FirstSectionRaw = ToInt(U32(sections + 20));
        int certificate = ToInt(U32(table + 32)), certificateSize = ToInt(U32(table + 36));
        if (certificate != 0 || certificateSize != 0) {
            Bounds(certificate, certificateSize);
            if (certificate % 8 != 0 || certificateSize < 8) throw new Refusal("InvalidCertificateTable");
            int entryLength = ToInt(U32(certificate));
            if (entryLength < 8 || entryLength > certificateSize || (entryLength + 7L) / 8L * 8L != certificateSize ||
                U16(certificate + 4) != 0x0200 || U16(certificate + 6) != 2)
                throw new Refusal("UnsupportedCertificateTable");
            HasEmbeddedSignature = true;
        }
        int rva = ToInt(U32(table + 16)); resourceSize = ToInt(U32(table + 20));
        if (rva == 0 || resourceSize < 16 || resourceSize > 16 * 1024 * 1024) throw new Refusal("VersionResourceMissing");
        resourceBase = Rva(rva, resourceSize); VisitDirectory(0, 0, false);
        if (versions.Count == 0) throw new Refusal("VersionResourceMissing");
        foreach (int block in versions) {
            int length = ToInt(U32(block + 4));
            if (length < 6 || length > 0x10000) throw new Refusal("InvalidVersionResource");
            int start = Rva(ToInt(U32(block)), length); ParseVersionBlock(start, start + length, 0, "");
        }
        if (Version == null || string.IsNullOrWhiteSpace(ProductName)) throw new Refusal("ProductVersionMissing");
    }
    void VisitDirectory(int relative, int level, bool versionBranch) {
        if (level > 2 || relative < 0 || relative > resourceSize - 16) throw new Refusal("InvalidResourceDirectory");
        int directory = resourceBase + relative;
        int entries = U16(directory + 12) + U16(directory + 14);
        if (entries > 1024 || entries * 8 > resourceSize - relative - 16) throw new Refusal("InvalidResourceDirectory");
        for (int index = 0; index < entries; index++) {
            uint id = U32(directory + 16 + index * 8), offset = U32(directory + 20 + index * 8);
            bool isVersion = level == 0 ? id == 16 : versionBranch;
            if (!isVersion) continue;
            int child = ToInt(offset & 0x7FFFFFFF);
            if ((offset & 0x80000000) != 0) VisitDirectory(child, level + 1, isVersion);
            else {
                if (level != 2 || child > resourceSize - 16) throw new Refusal("InvalidVersionResource");
                if (versions.Count >= 32) throw new Refusal("TooManyVersionResources");
                versions.Add(resourceBase + child);
            }
        }
    }
    void ParseVersionBlock(int start, int parentEnd, int depth, string parentKey) {
        if (depth > 4 || start < 0 || parentEnd > bytes.Length || start > parentEnd - 6) throw new Refusal("InvalidVersionBlock");
        int length = U16(start), valueLength = U16(start + 2), type = U16(start + 4); if (length < 6 || length > parentEnd - start || type > 1) throw new Refusal("InvalidVersionBlock");
        int end = start + length, key = start + 6, keyStart = key;
        while (key <= end - 2 && U16(key) != 0) key += 2;
        if (key > end - 2 || key - keyStart > 512) throw new Refusal("InvalidVersionKey");
        string blockKey = Encoding.Unicode.GetString(bytes, keyStart, key - keyStart);
        int value = Align4(key + 2), valueSize = type == 1 ? valueLength * 2 : valueLength;
        if (value > end || valueSize > end - value) throw new Refusal("InvalidVersionValue");
        if (depth == 0) {
            if (blockKey != "VS_VERSION_INFO" || type != 0 || valueSize != 52 || U32(value) != 0xFEEF04BD) throw new Refusal("InvalidFixedVersion");
            uint high = U32(value + 8), low = U32(value + 12);
            Version fixedVersion = new Version((int)(high >> 16), (int)(high & 0xFFFF), (int)(low >> 16), (int)(low & 0xFFFF));
            if (Version != null && fixedVersion != Version) throw new Refusal("ConflictingVersionResources");
            Version = fixedVersion;
        }
        if (depth == 3 && blockKey == "ProductName") {
            if (type != 1 || valueSize < 2 || valueSize > 512 || U16(value + valueSize - 2) != 0) throw new Refusal("InvalidProductName");
            string product = Encoding.Unicode.GetString(bytes, value, valueSize - 2);
            if (product.IndexOf('\0') >= 0 || string.IsNullOrWhiteSpace(product)) throw new Refusal("InvalidProductName");
            if (ProductName != null && product != ProductName) throw new Refusal("ConflictingProductNames");
            ProductName = product; ProductStringOffset = value;
        }
        int child = Align4(value + valueSize);
        while (child < end) {
            if (end - child < 6) {
                while (child < end && bytes[child] == 0) child++;
                if (child != end) throw new Refusal("InvalidVersionPadding");
                return;
            }
            int childLength = U16(child);
            if (childLength < 6) throw new Refusal("InvalidVersionChild");
            ParseVersionBlock(child, end, depth + 1, blockKey);
            child = Align4(child + childLength);
        }
    }
    int Rva(int address, int count) {
        for (int index = 0; index < sectionCount; index++) {
            int header = sections + index * 40; long virtualSize = U32(header + 12), relative = U32(header + 16); long raw = U32(header + 20);
            if (address >= virtualSize && (long)address + count <= virtualSize + relative) {
                long file = raw + address - virtualSize; if (file > int.MaxValue) throw new Refusal("InvalidResourceRva");
                Bounds((int)file, count); return (int)file;
            }
        }
        throw new Refusal("InvalidResourceRva");
    }
    ushort U16(int p) { Bounds(p, 2); return System.BitConverter.ToUInt16(bytes, p); }
    uint U32(int p) { Bounds(p, 4); return System.BitConverter.ToUInt32(bytes, p); }
    void Bounds(int p, int count) { if (p < 0 || count < 0 || p > bytes.Length - count) throw new Refusal("PeBounds"); }
    static int ToInt(uint value) { if (value > int.MaxValue) throw new Refusal("PeBounds"); return (int)value; }
    static int Align4(int value) { if (value < 0 || value > int.MaxValue - 3) throw new Refusal("PeBounds"); return (value + 3) & ~3; }
}
}
