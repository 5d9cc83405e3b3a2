/*
 * Parses a Portable Executable image held in memory to get its machine value, whether it has an
 * embedded certificate table, and the product version and name from its version resources. Parse
 * validates the headers and finds the section and data-directory tables. It then walks the
 * resource tree to collect version leaves and parses each leaf's nested blocks, requiring all
 * leaves to agree. Every read goes through bounds-checked helpers, and malformed or conflicting
 * data throws Refusal with a reason code.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Lorvidex.UpdateVerifierSpike {
    internal sealed class PeFacts {
        private byte[] bytes;
        private int sections;
        private int sectionCount;
        private int resourceBase;
        private int resourceSize;
        /// <summary>
        /// Holds the file offsets of version data entries collected by VisitDirectory, at most 32.
        /// </summary>
        private readonly List<int> versions = new List<int>();
        internal ushort Machine;
        internal bool HasEmbeddedSignature;
        internal Version Version;
        internal string ProductName;
        internal int FirstSectionRaw;
        internal int ProductStringOffset;

        internal static PeFacts Read(byte[] bytes) {
            var facts = new PeFacts { bytes = bytes };
            facts.Parse();
            return facts;
        }

        private void Parse() {
            if (U16(0) != 0x5a4d) throw new Refusal("NotPortableExecutable");
            var pe = ToInt(U32(0x3c));
            if (pe < 64 || U32(pe) != 0x4550) throw new Refusal("InvalidPeHeader");
            Machine = U16(pe + 4); sectionCount = U16(pe + 6);
            var optionalSize = U16(pe + 20); var optional = pe + 24;
            if (sectionCount < 1 || sectionCount > 96 || optionalSize < 96) throw new Refusal("InvalidPeHeader");
            var maximum = U16(optional);
            if (maximum != 0x10b && maximum != 0x20b) throw new Refusal("InvalidPeHeader");
            // Known machine values must pair with the matching optional-header format; other
            // machine values pass with either format.
            if ((Machine == 0x14c && maximum != 0x10b) || ((Machine == 0x8664 || Machine == 0xaa64) && maximum != 0x20b)) throw new Refusal("InvalidPeMachine");
            var directories = optional + (maximum == 0x20b ? 112 : 96);
            // The entry count just before the directories must be at least five, and optionalSize
            // must cover those five 8-byte entries.
            if (U32(directories - 4) < 5 || optionalSize < (directories - optional) + 40) throw new Refusal("InvalidPeDirectories");
            sections = optional + optionalSize; Bounds(sections, sectionCount * 40);
            FirstSectionRaw = ToInt(U32(sections + 20));
            // Entry 4 holds a file offset rather than an RVA, so it is bounds-checked directly
            // instead of going through Rva.
            var certificate = ToInt(U32(directories + 32)); var certificateSize = ToInt(U32(directories + 36));
            if (certificate != 0 || certificateSize != 0) {
                Bounds(certificate, certificateSize);
                if (certificate % 8 != 0 || certificateSize < 8) throw new Refusal("InvalidCertificateTable");
                var length = ToInt(U32(certificate));
                // The first entry's length, rounded up to 8, must equal the whole table size, so
                // only one entry is accepted. For example, length 1234 rounds to 1240, so
                // certificateSize must be 1240.
                if (length < 8 || length > certificateSize || ((length + 7L) / 8) * 8 != certificateSize || U16(certificate + 4) != 0x200 || U16(certificate + 6) != 2) throw new Refusal("UnsupportedCertificateTable");
                HasEmbeddedSignature = true;
            }
            var resource = ToInt(U32(directories + 16)); resourceSize = ToInt(U32(directories + 20));
            if (resource == 0 || resourceSize < 16 || resourceSize > 16 * 1024 * 1024) throw new Refusal("VersionResourceMissing");
            resourceBase = Rva(resource, resourceSize); VisitDirectory(0, 0, false);
            if (versions.Count == 0) throw new Refusal("VersionResourceMissing");
            foreach (var id in versions) {
                var length = ToInt(U32(id + 4));
                if (length < 6 || length > 64 * 1024) throw new Refusal("InvalidVersionResource");
                // Each data entry holds an RVA and a size; the size is capped at 64 KiB before the
                // RVA is mapped to file bytes.
                var start = Rva(ToInt(U32(id)), length); ParseVersionBlock(start, start + length, 0, "");
            }
            if (Version == null || string.IsNullOrWhiteSpace(ProductName)) throw new Refusal("ProductVersionMissing");
        }

        private void VisitDirectory(int relative, int level, bool versionBranch) {
            if (level > 2 || relative < 0 || relative > resourceSize - 16) throw new Refusal("InvalidResourceDirectory");
            var directory = resourceBase + relative;
            // The named and id counts together give the number of 8-byte entries after the 16-byte
            // header, and those entries must fit in the remaining resource size.
            var count = U16(directory + 12) + U16(directory + 14);
            if (count > 1024 || count * 8 > resourceSize - relative - 16) throw new Refusal("InvalidResourceDirectory");
            for (var index = 0; index < count; index++) {
                var id = U32(directory + 16 + index * 8); var target = U32(directory + 20 + index * 8);
                // At level 0 only id 16 is followed; below that, every entry in that branch is
                // followed.
                var branch = level == 0 ? id == 16 : versionBranch; if (!branch) continue;
                var offset = ToInt(target & 0x7fffffff);
                // A set high bit marks a subdirectory; otherwise the target is a data entry, which
                // is allowed only at level 2.
                if ((target & 0x80000000) != 0) VisitDirectory(offset, level + 1, branch);
                else {
                    if (level != 2 || offset > resourceSize - 16) throw new Refusal("InvalidVersionResource");
                    if (versions.Count >= 32) throw new Refusal("TooManyVersionResources");
                    versions.Add(resourceBase + offset);
                }
            }
        }

        private void ParseVersionBlock(int start, int parentEnd, int depth, string parentKey) {
            if (depth > 4 || start < 0 || parentEnd > bytes.Length || start > parentEnd - 6) throw new Refusal("InvalidVersionBlock");
            var length = U16(start); var valueLength = U16(start + 2); var textValue = U16(start + 4);
            if (length < 6 || length > parentEnd - start || textValue > 1) throw new Refusal("InvalidVersionBlock");
            var end = start + length; var key = start + 6; var keyStart = key;
            while (key <= end - 2 && U16(key) != 0) key += 2;
            if (key > end - 2 || key - keyStart > 512) throw new Refusal("InvalidVersionKey");
            var name = Encoding.Unicode.GetString(bytes, keyStart, key - keyStart);
            key = Align4(key + 2);
            // A text value's length counts UTF-16 characters, so its byte size is doubled; a
            // binary value's length already counts bytes.
            var valueBytes = textValue == 1 ? valueLength * 2 : valueLength;
            if (key > end || valueBytes > end - key) throw new Refusal("InvalidVersionValue");
            if (depth == 0) {
                if (name != "VS_VERSION_INFO" || textValue != 0 || valueBytes != 52 || U32(key) != 0xfeef04bd) throw new Refusal("InvalidFixedVersion");
                var major = U32(key + 8); var minor = U32(key + 12);
                // Each 32-bit word splits into high and low 16 bits; for example, 0x00020003 and
                // 0x00040005 give 2.3.4.5.
                var version = new Version((int)(major >> 16), (int)(major & 0xffff), (int)(minor >> 16), (int)(minor & 0xffff));
                if (Version != null && version != Version) throw new Refusal("ConflictingVersionResources"); Version = version;
            }
            if (depth == 3 && name == "ProductName") {
                // The value must be text of 2 to 512 bytes ending in a zero character, which is
                // dropped.
                if (textValue != 1 || valueBytes < 2 || valueBytes > 512 || U16(key + valueBytes - 2) != 0) throw new Refusal("InvalidProductName");
                var product = Encoding.Unicode.GetString(bytes, key, valueBytes - 2);
                if (product.IndexOf('\0') >= 0 || string.IsNullOrWhiteSpace(product)) throw new Refusal("InvalidProductName");
                if (ProductName != null && product != ProductName) throw new Refusal("ConflictingProductNames");
                ProductName = product; ProductStringOffset = key;
            }
            // Children start at the next 4-byte boundary, and a tail too short for a child header
            // must be all zero.
            key = Align4(key + valueBytes);
            while (key < end) {
                if (end - key < 6) {
                    for (; key < end; key++) if (bytes[key] != 0) throw new Refusal("InvalidVersionPadding");
                    break;
                }
                var childLength = U16(key); if (childLength < 6) throw new Refusal("InvalidVersionChild");
                ParseVersionBlock(key, end, depth + 1, name); key = Align4(key + childLength);
            }
        }

        /// <summary>
        /// Finds the section whose raw data covers the whole range and converts the address to a
        /// file offset. For example, 0x2010 in a section at virtual 0x2000 with raw pointer 0x600
        /// gives 0x610.
        /// </summary>
        private int Rva(int address, int count) {
            for (var index = 0; index < sectionCount; index++) {
                var header = sections + index * 40; long virtualAddress = U32(header + 12), rawSize = U32(header + 16), rawPointer = U32(header + 20);
                if (address >= virtualAddress && (long)address + count <= virtualAddress + rawSize) {
                    var raw = rawPointer + (address - virtualAddress); if (raw > int.MaxValue) throw new Refusal("InvalidResourceRva");
                    Bounds((int)raw, count); return (int)raw;
                }
            }
            throw new Refusal("InvalidResourceRva");
        }

        private ushort U16(int p) { Bounds(p, 2); return BitConverter.ToUInt16(bytes, p); }
        private uint U32(int p) { Bounds(p, 4); return BitConverter.ToUInt32(bytes, p); }
        /// <summary>
        /// Comparing p against Length - count keeps the check itself from overflowing.
        /// </summary>
        private void Bounds(int p, int count) { if (p < 0 || count < 0 || p > bytes.Length - count) throw new Refusal("PeBounds"); }
        private static int ToInt(uint value) { if (value > int.MaxValue) throw new Refusal("PeBounds"); return (int)value; }
        /// <summary>
        /// Rounds up to a multiple of 4, so 13 becomes 16; values near int.MaxValue are refused
        /// before the addition.
        /// </summary>
        private static int Align4(int value) { if (value < 0 || value > int.MaxValue - 3) throw new Refusal("PeBounds"); return (value + 3) & ~3; }
    }
}
