/*
 * Returns a LibGit2Sharp refspec's specification string to code within this assembly.
 */
using LibGit2Sharp;

namespace Main
{
    public static class Git
    {
        internal static string refSpecSpecification(RefSpec x)
        {
            return x.Specification;
        }
    }
}
