/*
 * Models one completion suggestion as a closed set of three shapes under one abstract base: a bare
 * label, a label with optional detail, documentation and category, and a label with snippet text
 * plus those same extras. Consumers read Tag to pick the case, then cast to the nested class to
 * read its public readonly fields. The case constructors are internal, so code outside this
 * assembly builds items through the static factories.
 */
using Microsoft.FSharp.Core;

namespace CWTools.Games
{
    /// <summary>
    /// Only Detailed and Snippet carry a category; a Simple item has none.
    /// </summary>
    public enum CompletionCategory
    {
        Global,
        Value,
        Other
    }

    /// <summary>
    /// One completion item. Shaped like an F# union: a Tag and one nested case class per shape.
    /// </summary>
    public abstract class CompletionResponse
    {
        /// <summary>
        /// Tag numbers follow the nested classes: Simple 0, Detailed 1, Snippet 2. A new case needs
        /// a number not yet taken, or a consumer switching on Tag will read it as the wrong shape.
        /// </summary>
        public abstract int Tag { get; }

        public sealed class Simple : CompletionResponse
        {
            public readonly string _label;

            internal Simple(string label)
            {
                _label = label;
            }

            public override int Tag => 0;
        }

        public sealed class Detailed : CompletionResponse
        {
            public readonly string _label;
            public readonly FSharpOption<string> _detail;
            public readonly FSharpOption<string> _documentation;
            public readonly CompletionCategory _category;

            internal Detailed(string label, FSharpOption<string> detail, FSharpOption<string> documentation, CompletionCategory category)
            {
                _label = label;
                _detail = detail;
                _documentation = documentation;
                _category = category;
            }

            public override int Tag => 1;
        }

        public sealed class Snippet : CompletionResponse
        {
            public readonly string _label;
            public readonly string _snippet;
            public readonly FSharpOption<string> _detail;
            public readonly FSharpOption<string> _documentation;
            public readonly CompletionCategory _category;

            internal Snippet(string label, string snippet, FSharpOption<string> detail, FSharpOption<string> documentation, CompletionCategory category)
            {
                _label = label;
                _snippet = snippet;
                _detail = detail;
                _documentation = documentation;
                _category = category;
            }

            public override int Tag => 2;
        }

        public static CompletionResponse NewDetailed(string label, FSharpOption<string> detail, FSharpOption<string> documentation, CompletionCategory category) =>
            new Detailed(label, detail, documentation, category);

        public static CompletionResponse NewSnippet(string label, string snippet, FSharpOption<string> detail, FSharpOption<string> documentation, CompletionCategory category) =>
            new Snippet(label, snippet, detail, documentation, category);
    }
}
