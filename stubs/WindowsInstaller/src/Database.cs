// A stand-in for Microsoft.Deployment.WindowsInstaller (WiX DTF), for builds and tests here. Only what the
// service calls: Database(path) and ExecuteScalar for "SELECT `col` FROM `table` WHERE `col` = 'value'".
// It reads the installer file itself: an OLE compound file whose streams hold the string pool and the
// tables (column by column), as msi.dll would, so no Windows library is needed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class InstallerException : Exception
    {
        public InstallerException(string message) : base(message) { }
    }

    public class Database : IDisposable
    {
        private const int TypeString = 0x0800;
        private readonly Dictionary<string, byte[]> _streams;
        private readonly List<string> _strings = new List<string> { null };
        private readonly int _stringRefSize;

        public Database(string filePath)
        {
            if (!File.Exists(filePath))
                throw new InstallerException($"Cannot open database '{filePath}': file not found.");
            _streams = CompoundFile.ReadRootStreams(File.ReadAllBytes(filePath));
            _stringRefSize = ReadStringPool();
        }

        /// <summary>First column of the first row the query selects; null when no row matches.</summary>
        public object ExecuteScalar(string sqlFormat, params object[] args)
        {
            var sql = args == null || args.Length == 0 ? sqlFormat : string.Format(CultureInfo.InvariantCulture, sqlFormat, args);
            var match = Regex.Match(sql, @"^\s*SELECT\s+`?(\w+)`?\s+FROM\s+`?(\w+)`?(?:\s+WHERE\s+`?(\w+)`?\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new InstallerException($"Unsupported query: {sql}");
            var rows = ReadTable(match.Groups[2].Value, out var columns);
            var select = columns.IndexOf(match.Groups[1].Value);
            var where = match.Groups[3].Success ? columns.IndexOf(match.Groups[3].Value) : -1;
            if (select < 0 || (match.Groups[3].Success && where < 0))
                throw new InstallerException($"Unknown column in query: {sql}");
            var row = rows.FirstOrDefault(r => where < 0 || Equals(r[where]?.ToString(), match.Groups[4].Value));
            return row?[select];
        }

        public void Dispose()
        {
        }

        /// <summary>Reads _StringPool/_StringData; returns the size of a string reference (2 or 3 bytes).</summary>
        private int ReadStringPool()
        {
            var pool = Stream("_StringPool", true) ?? new byte[4];
            var data = Stream("_StringData", true) ?? new byte[0];
            var codepage = BitConverter.ToInt32(pool, 0);
            var encoding = Encoding.UTF8;
            try { if ((codepage & 0xFFFF) != 0 && (codepage & 0xFFFF) != 65001) encoding = Encoding.GetEncoding(codepage & 0xFFFF); }
            catch (Exception) { }
            int Word(int index) => BitConverter.ToUInt16(pool, index * 2);
            var count = pool.Length / 4;
            var offset = 0;
            for (var i = 1; i < count;)
            {
                int length = Word(i * 2), refs = Word(i * 2 + 1);
                if (length == 0 && refs == 0) { _strings.Add(null); i++; continue; }
                if (length == 0)
                {
                    // A string of 64K or more: its length's high word sits in this entry's refs, the low word in the next entry.
                    length = (refs << 16) + Word(i * 2 + 2);
                    i += 2;
                }
                else
                    i++;
                _strings.Add(encoding.GetString(data, offset, length));
                offset += length;
            }
            return (codepage & 0x80000000) != 0 ? 3 : 2;
        }

        /// <summary>Rows of a table, columns in order, as their names and types in _Columns give them.</summary>
        private List<object[]> ReadTable(string table, out List<string> columnNames)
        {
            var columnRows = ReadRows(Stream("_Columns", true), new[] { TypeString, 2, TypeString, 2 });
            var columns = columnRows.Where(r => (string)r[0] == table).OrderBy(r => (int)r[1]).ToList();
            if (columns.Count == 0)
                throw new InstallerException($"Table '{table}' not found.");
            columnNames = columns.Select(r => (string)r[2]).ToList();
            return ReadRows(Stream(table, true) ?? new byte[0], columns.Select(r => (int)r[3]).ToArray());
        }

        /// <summary>A table stream holds every row's first column, then every row's second column, and so on.</summary>
        private List<object[]> ReadRows(byte[] stream, int[] types)
        {
            var sizes = types.Select(t => (t & TypeString) != 0 ? _stringRefSize : (t & 0xFF) <= 2 ? 2 : 4).ToArray();
            var rowSize = sizes.Sum();
            var count = rowSize == 0 ? 0 : stream.Length / rowSize;
            var rows = Enumerable.Range(0, count).Select(_ => new object[types.Length]).ToList();
            var offset = 0;
            for (var c = 0; c < types.Length; c++)
                for (var r = 0; r < count; r++, offset += sizes[c])
                {
                    var raw = sizes[c] == 2 ? BitConverter.ToUInt16(stream, offset)
                        : sizes[c] == 3 ? stream[offset] | stream[offset + 1] << 8 | stream[offset + 2] << 16
                        : (int)BitConverter.ToUInt32(stream, offset);
                    if ((types[c] & TypeString) != 0)
                        rows[r][c] = raw > 0 && raw < _strings.Count ? _strings[raw] : null;
                    else if (raw == 0)
                        rows[r][c] = null;
                    else
                        rows[r][c] = sizes[c] == 2 ? raw - 0x8000 : (int)((uint)raw ^ 0x80000000);
                }
            return rows;
        }

        private byte[] Stream(string name, bool table)
        {
            _streams.TryGetValue(EncodeStreamName(name, table), out var data);
            return data;
        }

        /// <summary>
        /// Installer stream names are packed: two characters of [0-9A-Za-z._] share one code point
        /// (0x3800 + second*64 + first), a lone one is 0x4800 + it; tables (the string pool and
        /// _Columns too) start with 0x4840.
        /// </summary>
        private static string EncodeStreamName(string name, bool table)
        {
            int Mime(char ch) => ch >= '0' && ch <= '9' ? ch - '0' : ch >= 'A' && ch <= 'Z' ? ch - 'A' + 10
                : ch >= 'a' && ch <= 'z' ? ch - 'a' + 36 : ch == '.' ? 62 : ch == '_' ? 63 : -1;
            var result = new StringBuilder();
            if (table)
                result.Append((char)0x4840);
            for (var i = 0; i < name.Length; i++)
            {
                var first = Mime(name[i]);
                if (first < 0) { result.Append(name[i]); continue; }
                var second = i + 1 < name.Length ? Mime(name[i + 1]) : -1;
                if (second >= 0) { result.Append((char)(0x3800 + (second << 6) + first)); i++; }
                else result.Append((char)(0x4800 + first));
            }
            return result.ToString();
        }
    }

    /// <summary>Reads the streams at the root of an OLE compound file (MS-CFB), where an installer keeps all of its.</summary>
    internal static class CompoundFile
    {
        private const uint EndOfChain = 0xFFFFFFFE;

        public static Dictionary<string, byte[]> ReadRootStreams(byte[] file)
        {
            if (file.Length < 512 || BitConverter.ToUInt64(file, 0) != 0xE11AB1A1E011CFD0)
                throw new InstallerException("Not an installer database (no compound file signature).");
            var sectorSize = 1 << BitConverter.ToUInt16(file, 0x1E);
            var miniSectorSize = 1 << BitConverter.ToUInt16(file, 0x20);
            var miniCutoff = BitConverter.ToUInt32(file, 0x38);
            byte[] Sector(uint n)
            {
                var start = (long)(n + 1) * sectorSize;
                var bytes = new byte[sectorSize];
                if (start < file.Length) Array.Copy(file, start, bytes, 0, Math.Min(sectorSize, file.Length - start));
                return bytes;
            }
            // The FAT's sectors are listed in the header (109) and then in chained DIFAT sectors.
            var fatSectors = new List<uint>();
            for (var i = 0; i < 109; i++) fatSectors.Add(BitConverter.ToUInt32(file, 0x4C + i * 4));
            for (uint difat = BitConverter.ToUInt32(file, 0x44), left = BitConverter.ToUInt32(file, 0x48); left > 0 && difat < EndOfChain; left--)
            {
                var sector = Sector(difat);
                for (var i = 0; i < sectorSize / 4 - 1; i++) fatSectors.Add(BitConverter.ToUInt32(sector, i * 4));
                difat = BitConverter.ToUInt32(sector, sectorSize - 4);
            }
            var fat = fatSectors.Take((int)BitConverter.ToUInt32(file, 0x2C)).SelectMany(s => Chunk(Sector(s))).ToArray();
            byte[] Chain(uint start, uint[] table, Func<uint, byte[]> read, long size)
            {
                var bytes = new List<byte>();
                for (var n = start; n < EndOfChain - 1 && n < table.Length && bytes.Count < size; n = table[n])
                    bytes.AddRange(read(n));
                return size >= bytes.Count ? bytes.ToArray() : bytes.Take((int)size).ToArray();
            }
            var directory = Chain(BitConverter.ToUInt32(file, 0x30), fat, Sector, long.MaxValue);
            var miniFat = Chunk(Chain(BitConverter.ToUInt32(file, 0x3C), fat, Sector, long.MaxValue)).ToArray();
            var rootStart = BitConverter.ToUInt32(directory, 0x74);
            var ministream = Chain(rootStart, fat, Sector, BitConverter.ToUInt32(directory, 0x78));
            byte[] Mini(uint n)
            {
                var bytes = new byte[miniSectorSize];
                Array.Copy(ministream, Math.Min((long)n * miniSectorSize, ministream.Length), bytes, 0, Math.Max(0, Math.Min(miniSectorSize, ministream.Length - (long)n * miniSectorSize)));
                return bytes;
            }
            var streams = new Dictionary<string, byte[]>();
            for (var entry = 0; entry + 128 <= directory.Length; entry += 128)
            {
                if (directory[entry + 0x42] != 2)
                    continue; // only streams (not storages, the root or unused entries)
                var nameLength = Math.Max(0, BitConverter.ToUInt16(directory, entry + 0x40) - 2);
                var name = Encoding.Unicode.GetString(directory, entry, Math.Min(nameLength, 64));
                var start = BitConverter.ToUInt32(directory, entry + 0x74);
                var size = BitConverter.ToUInt32(directory, entry + 0x78);
                streams[name] = size < miniCutoff ? Chain(start, miniFat, Mini, size) : Chain(start, fat, Sector, size);
            }
            return streams;
        }

        private static IEnumerable<uint> Chunk(byte[] bytes)
        {
            for (var i = 0; i + 4 <= bytes.Length; i += 4)
                yield return BitConverter.ToUInt32(bytes, i);
        }
    }
}
