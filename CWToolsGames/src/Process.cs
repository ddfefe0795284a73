using Microsoft.FSharp.Collections;
using static CWTools.Utilities.Position;

namespace CWTools.Process
{
    /// <summary>The right-hand side of a leaf, kept as written.</summary>
    public sealed record Value(string raw)
    {
        public string ToRawString() => raw;
    }

    /// <summary>A <c>key = value</c> line of a script file.</summary>
    public sealed record Leaf(string Key, Value _value, range pos);

    /// <summary>A <c>key = { … }</c> block of a script file.</summary>
    public sealed record Node(string Key, range pos, FSharpList<Node> Nodes, FSharpList<Leaf> Leaves);
}
