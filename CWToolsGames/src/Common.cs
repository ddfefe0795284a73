using Microsoft.FSharp.Core;
using static CWTools.Utilities.Position;

namespace CWTools.Common
{
    public enum Severity
    {
        Error,
        Warning
    }

    /// <summary>
    /// One problem found in a file, as an editor shows it.
    /// </summary>
    public sealed record CWError(
        string code,
        Severity severity,
        range range,
        int keyLength,
        string message,
        FSharpOption<string> data,
        FSharpOption<string> relatedInfo);
}

namespace CWTools.Common.NewScope
{
    /// <summary>Where one definition of a named type stands.</summary>
    public sealed record TypeDefInfo(string name, range position);
}
