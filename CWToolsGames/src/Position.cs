using System;
using System.Collections.Concurrent;

namespace CWTools.Utilities
{
    /// <summary>
    /// Source positions. A range packs its two ends into one long so that ranges compare and hash
    /// cheaply; callers elsewhere read the bit fields directly, so the layout is fixed: start line
    /// bits 0-20, start column bits 21-31, end line bits 32-51, end column bits 52-62.
    /// </summary>
    public static class Position
    {
        /// <summary>Line is 1-based, Column 0-based.</summary>
        public readonly struct pos : IEquatable<pos>
        {
            public readonly int Line;
            public readonly int Column;

            public pos(int line, int column)
            {
                Line = line;
                Column = column;
            }

            public bool Equals(pos other) => Line == other.Line && Column == other.Column;
            public override bool Equals(object obj) => obj is pos other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(Line, Column);
            public override string ToString() => $"({Line},{Column})";
        }

        public static pos mkPos(int line, int column) => new pos(line, column);

        public static int posLine(pos p) => p.Line;

        public static int posColumn(pos p) => p.Column;

        internal const long startLineMask = 0x1FFFFFL;
        internal const long startColumnMask = 0xFFE00000L;
        internal const long endLineMask = 0xFFFFF00000000L;
        internal const long endColumnMask = 0x7FF0000000000000L;

        public struct range : IEquatable<range>
        {
            public long code;
            public int fileindex;

            public range(int fileIndex, int startLine, int startColumn, int endLine, int endColumn)
            {
                fileindex = fileIndex;
                code = ((long)startLine & 0x1FFFFFL)
                       | (((long)startColumn & 0x7FFL) << 21)
                       | (((long)endLine & 0xFFFFFL) << 32)
                       | (((long)endColumn & 0x7FFL) << 52);
            }

            public int StartLine => (int)(code & startLineMask);
            public int StartColumn => (int)((code & startColumnMask) >> 21);
            public int EndLine => (int)((code & endLineMask) >> 32);
            public int EndColumn => (int)((code & endColumnMask) >> 52);
            public pos Start => new pos(StartLine, StartColumn);
            public pos End => new pos(EndLine, EndColumn);
            public string FileName => fileIndexTable.IndexToFile(fileindex);

            public bool Equals(range other) => code == other.code && fileindex == other.fileindex;
            public override bool Equals(object obj) => obj is range other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(code, fileindex);
            public override string ToString() => $"{FileName} {Start}-{End}";
        }

        public static range mkRange(string file, pos start, pos end) =>
            new range(fileIndexTable.FileToIndex(file), start.Line, start.Column, end.Line, end.Column);

        /// <summary>
        /// True when inner lies within outer in the same file; both ends are inclusive.
        /// </summary>
        public static bool rangeContainsRange(range outer, range inner)
        {
            var startsAfter = outer.StartLine < inner.StartLine
                              || (outer.StartLine == inner.StartLine && outer.StartColumn <= inner.StartColumn);
            var endsBefore = inner.EndLine < outer.EndLine
                             || (inner.EndLine == outer.EndLine && inner.EndColumn <= outer.EndColumn);
            return outer.fileindex == inner.fileindex && startsAfter && endsBefore;
        }

        /// <summary>
        /// Ranges carry a file index instead of the path, so every file seen gets one index for the
        /// life of the process.
        /// </summary>
        public sealed class FileIndexTable
        {
            private readonly ConcurrentDictionary<string, int> indexes = new(StringComparer.Ordinal);
            private readonly ConcurrentDictionary<int, string> files = new();
            private readonly object gate = new();

            public int FileToIndex(string file)
            {
                if (indexes.TryGetValue(file, out var index)) return index;
                lock (gate)
                {
                    if (indexes.TryGetValue(file, out index)) return index;
                    index = indexes.Count;
                    files[index] = file;
                    indexes[file] = index;
                    return index;
                }
            }

            public string IndexToFile(int index) => files.TryGetValue(index, out var file) ? file : "unknown";
        }

        public static FileIndexTable fileIndexTable { get; } = new FileIndexTable();
    }
}
