/*
 * Decides whether an MD5 digest is known malware by testing it against three memory-mapped
 * Bloom-filter bitmaps and, on any hit, looking up a family name in a memory-mapped sorted table.
 * MisaTroDetector owns the four file views for its lifetime, and its Check methods all funnel into
 * Check(byte[]), which reports Clean only when every bitmap misses. BloomFile and PackedMetadata
 * validate a 32-byte header, then hold a raw pointer into the view until Dispose. A bitmap hit
 * need not have a metadata row, so Malicious results may carry Generic.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using System.Text;

namespace MisaTro.Detection
{
    /// <summary>
    /// Immutable MD5 detection engine over tiered DBs:
    ///   tqbf-v1 bitmaps + tqpk-v1 packed metadata.
    /// </summary>
    public sealed class MisaTroDetector : IDisposable
    {
        private readonly BloomFile _daily;
        private readonly BloomFile _weekly;
        private readonly BloomFile _archive;
        private readonly PackedMetadata _metadata;

        public long TotalItems => _daily.ItemCount + _weekly.ItemCount + _archive.ItemCount;
        public long DailyItems => _daily.ItemCount;
        public long WeeklyItems => _weekly.ItemCount;
        public long ArchiveItems => _archive.ItemCount;
        public long MetadataRows => _metadata.RowCount;
        public long MetadataFamilies => _metadata.FamilyCount;

        public MisaTroDetector(string dailyPath, string weeklyPath, string archivePath, string metadataPath)
        {
            // A file that fails to open closes the ones opened before it.
            try
            {
                _daily = new BloomFile(dailyPath);
                _weekly = new BloomFile(weeklyPath);
                _archive = new BloomFile(archivePath);
                _metadata = new PackedMetadata(metadataPath);
            }
            catch { Dispose(); throw; }
        }

        /// <summary>Check a 16-byte MD5 digest directly.</summary>
        public DetectionResult Check(byte[] md5)
        {
            // A null or wrong-length array is rejected before any hashing, so every downstream
            // reader can assume 16 bytes.
            if (md5 == null || md5.Length != 16)
                throw new ArgumentException("MD5 must be exactly 16 bytes", nameof(md5));

            var hex = Convert.ToHexString(md5).ToLowerInvariant();

            // All three tiers are tested instead of stopping at the first hit, so the sources list
            // names every tier that matched.
            bool inDaily = _daily.Contains(md5);
            bool inWeekly = _weekly.Contains(md5);
            bool inArchive = _archive.Contains(md5);

            if (!inDaily && !inWeekly && !inArchive)
                return new DetectionResult(Verdict.Clean, hex, null, false, Array.Empty<string>());

            var sources = new List<string>(3);
            if (inDaily) sources.Add("daily");
            if (inWeekly) sources.Add("weekly");
            if (inArchive) sources.Add("archive");

            // The family lookup runs only after a bitmap hit; a missing row or an out-of-range
            // family id gives null, which is reported as Generic.
            string? family = _metadata.Lookup(md5);

            return new DetectionResult(
                Verdict.Malicious,
                hex,
                family ?? "Generic",
                true,
                sources);
        }

        /// <summary>Check by 32-char hex MD5.</summary>
        public DetectionResult CheckHex(string md5Hex)
        {
            // The length check means FromHexString yields exactly 16 bytes; non-hex characters
            // still make it throw a FormatException.
            if (string.IsNullOrWhiteSpace(md5Hex) || md5Hex.Length != 32)
                throw new ArgumentException("Expected 32-char MD5 hex", nameof(md5Hex));
            return Check(Convert.FromHexString(md5Hex));
        }

        /// <summary>Compute file MD5 then check.</summary>
        public DetectionResult CheckFile(string filePath)
        {
            // Hashes the whole file as a stream; open or read errors propagate to the caller.
            using var md5 = MD5.Create();
            using var fs = File.OpenRead(filePath);
            var bytes = md5.ComputeHash(fs);
            return Check(bytes);
        }

        /// <summary>
        /// Null-conditional calls let a partly built detector be disposed from the constructor's
        /// catch, skipping files not yet opened.
        /// </summary>
        public void Dispose()
        {
            _daily?.Dispose();
            _weekly?.Dispose();
            _archive?.Dispose();
            _metadata?.Dispose();
        }
    }

    /// <summary>Read-only view of a tqbf bitmap file.</summary>
    internal sealed class BloomFile : IDisposable
    {
        private const uint MagicTqbf = 0x46425154;
        /// <summary>
        /// Header layout: magic at 0, version at 4, item count at 8, bit count at 16, probe count K
        /// at 24; the bitmap starts right after.
        /// </summary>
        private const int HeaderSize = 32;

        private readonly MemoryMappedFile _mmf;
        private readonly MemoryMappedViewAccessor _acc;
        /// <summary>
        /// Raw pointer to the first bitmap byte, valid only while the handle's pointer stays
        /// acquired.
        /// </summary>
        private readonly unsafe byte* _bitmap;
        /// <summary>
        /// Lets Dispose release the pointer only if AcquirePointer succeeded, and only once.
        /// </summary>
        private bool _ptrAcquired;

        public long ItemCount { get; }
        public long BitmapBits { get; }
        public int K { get; }

        public unsafe BloomFile(string path)
        {
            // A bad file is unmapped before the error leaves.
            try
            {
                if (!File.Exists(path)) throw new FileNotFoundException(path);
                _mmf = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
                _acc = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);

                uint magic = _acc.ReadUInt32(0);
                if (magic != MagicTqbf)
                    throw new InvalidDataException($"Bad bloom magic in {path}: 0x{magic:X8}");
                // ver at 4
                ItemCount = (long)_acc.ReadUInt64(8);
                BitmapBits = (long)_acc.ReadUInt64(16);
                K = _acc.ReadByte(24);

                // A zero bit count would make the modulo in Contains divide by zero, and a zero K
                // would make every lookup report a hit.
                if (BitmapBits <= 0 || K <= 0)
                    throw new InvalidDataException("Bad bloom header in " + path);

                byte* p = null;
                _acc.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
                _ptrAcquired = true;
                // PointerOffset is added because the acquired pointer addresses the mapping's
                // aligned start, not necessarily the view's first byte.
                _bitmap = p + _acc.PointerOffset + HeaderSize;
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Uses double hashing on a SHA-1 of the MD5, not on the MD5 itself, so whatever builds the
        /// bitmap must use the same scheme.
        /// </summary>
        public unsafe bool Contains(byte[] md5)
        {
            Span<byte> sha = stackalloc byte[20];
            SHA1.HashData(md5, sha);
            uint h1 = BinaryPrimitives.ReadUInt32LittleEndian(sha.Slice(0, 4));
            uint h2 = BinaryPrimitives.ReadUInt32LittleEndian(sha.Slice(4, 4));
            // A zero step would put all K probes on the same bit, so it is forced to 1.
            if (h2 == 0) h2 = 1;

            long nbits = BitmapBits;
            byte* bm = _bitmap;
            int k = K;
            for (int i = 0; i < k; i++)
            {
                // Probe i is (h1 + i*h2) mod nbits; for example, h1 = 10, h2 = 3 and nbits = 16
                // give positions 10, 13 and 0 for i = 0, 1 and 2.
                long pos = (long)(h1 + (ulong)i * h2) % nbits;
                // Bit pos lives in byte pos/8 at bit pos%8, least significant bit first; for
                // example, pos 13 is byte 1 with mask 0x20. Any clear bit proves the digest is
                // absent.
                if ((bm[pos >> 3] & (1 << (int)(pos & 7))) == 0)
                    return false;
            }
            return true;
        }

        public void Dispose()
        {
            if (_ptrAcquired)
            {
                try { _acc?.SafeMemoryMappedViewHandle?.ReleasePointer(); } catch { }
                _ptrAcquired = false;
            }
            _acc?.Dispose();
            _mmf?.Dispose();
        }
    }

    /// <summary>Binary search on sorted fixed-width packed metadata rows.</summary>
    internal sealed class PackedMetadata : IDisposable
    {
        private const uint MagicTqpk = 0x4B505154; // "TQPK" LE
        /// <summary>
        /// Header layout: magic at 0, version at 4, row count at 8, family count at 16, key width
        /// at 24, family-id width at 25.
        /// </summary>
        private const int HeaderSize = 32;
        private readonly MemoryMappedFile _mmf;
        private readonly MemoryMappedViewAccessor _acc;
        private readonly unsafe byte* _rowsPtr;
        private bool _ptrAcquired;
        private readonly string[] _familyNames;
        /// <summary>
        /// Rows store only the first _md5Bytes of each digest, so a lookup matches on that prefix.
        /// </summary>
        private readonly int _md5Bytes;
        private readonly int _famBytes;
        private readonly int _rowSize;

        public long RowCount { get; }
        public long FamilyCount { get; }

        public unsafe PackedMetadata(string path)
        {
            // A bad file is unmapped before the error leaves.
            try
            {
                if (!File.Exists(path)) throw new FileNotFoundException(path);
                _mmf = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
                _acc = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);

                uint magic = _acc.ReadUInt32(0);
                if (magic != MagicTqpk)
                    throw new InvalidDataException($"Bad packed metadata magic in {path}: 0x{magic:X8}");
                // ver at 4
                RowCount = (long)_acc.ReadUInt64(8);
                FamilyCount = (long)_acc.ReadUInt64(16);
                _md5Bytes = _acc.ReadByte(24);
                _famBytes = _acc.ReadByte(25);

                // A key width of 1 to 16 fits within an MD5, and an id width of 1 to 4 is what
                // ReadFamId can decode.
                if (_md5Bytes < 1 || _md5Bytes > 16 || _famBytes < 1 || _famBytes > 4)
                    throw new InvalidDataException("Bad packed metadata header in " + path);

                _rowSize = _md5Bytes + _famBytes;
                byte* p = null;
                _acc.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
                _ptrAcquired = true;
                _rowsPtr = p + _acc.PointerOffset + HeaderSize;

                // Load names
                long rowsBytes = RowCount * _rowSize;
                // Names follow the rows directly; for example, 1000 rows of 10 bytes put the
                // section at 32 + 10000 = 10032.
                long namesOff = HeaderSize + rowsBytes;
                long fileLen = new FileInfo(path).Length;
                if (fileLen - namesOff < 4)
                    throw new InvalidDataException("Missing family names section");
                byte* np = p + _acc.PointerOffset + namesOff;
                int nameCount = (int)*(uint*)np;
                np += 4;
                _familyNames = new string[nameCount];
                // Each name is a two-byte length followed by that many UTF-8 bytes; names are read
                // in order, so a family id indexes _familyNames directly.
                for (int i = 0; i < nameCount; i++)
                {
                    ushort len = *(ushort*)np;
                    np += 2;
                    var ba = new byte[len];
                    System.Runtime.InteropServices.Marshal.Copy((IntPtr)np, ba, 0, len);
                    np += len;
                    _familyNames[i] = Encoding.UTF8.GetString(ba);
                }
            }
            catch { Dispose(); throw; }
        }

        public unsafe string? Lookup(byte[] md5)
        {
            // Binary search over rows sorted by ascending key bytes; an empty table makes hi -1
            // and returns null at once.
            long lo = 0, hi = RowCount - 1;
            int md5Len = _md5Bytes;
            byte* basePtr = _rowsPtr;
            int rowSize = _rowSize;

            while (lo <= hi)
            {
                long mid = (lo + hi) >> 1;
                byte* row = basePtr + mid * rowSize;
                int cmp = CompareRow(row, md5, md5Len);
                if (cmp == 0)
                {
                    // read family id
                    uint fid = ReadFamId(row + md5Len);
                    if (fid < _familyNames.Length) return _familyNames[(int)fid];
                    return null;
                }
                if (cmp < 0) lo = mid + 1; else hi = mid - 1;
            }
            return null;
        }

        private static unsafe int CompareRow(byte* row, byte[] md5, int len)
        {
            // memcmp-style compare over the first len bytes
            for (int i = 0; i < len; i++)
            {
                // Bytes promote to int, so the difference is negative, zero or positive, like
                // memcmp over unsigned bytes.
                int d = row[i] - md5[i];
                if (d != 0) return d;
            }
            return 0;
        }

        private unsafe uint ReadFamId(byte* p)
        {
            // The 3-byte case assembles the id low byte first; for example, bytes 01 02 03 give
            // 0x030201.
            return _famBytes switch
            {
                1 => *p,
                2 => *(ushort*)p,
                3 => (uint)(*p | (p[1] << 8) | (p[2] << 16)),
                4 => *(uint*)p,
                _ => 0
            };
        }

        public void Dispose()
        {
            if (_ptrAcquired)
            {
                try { _acc?.SafeMemoryMappedViewHandle?.ReleasePointer(); } catch { }
                _ptrAcquired = false;
            }
            _acc?.Dispose();
            _mmf?.Dispose();
        }
    }
}
