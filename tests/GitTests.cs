/*
 * Checks Git.refSpecSpecification against the default fetch refspec that LibGit2Sharp writes when
 * a remote is added to a fresh repository in a unique temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using LibGit2Sharp;
using Main;
using Xunit;

namespace Tests;

public class GitTests
{
    [Fact]
    public void refSpecSpecification_gives_the_text_of_a_remote_fetch_refspec()
    {
        var dir = Path.Combine(Path.GetTempPath(), "refspec-" + Guid.NewGuid().ToString("N"));
        Repository.Init(dir);
        try
        {
            using var repo = new Repository(dir);
            var remote = repo.Network.Remotes.Add("origin", "https://example.invalid/repo.git");
            var refSpec = remote.FetchRefSpecs.Single();
            Assert.Equal("+refs/heads/*:refs/remotes/origin/*", Git.refSpecSpecification(refSpec));
        }
        finally
        {
            // The repository is disposed at the end of the try block, so the recursive delete runs
            // even after a failed assertion.
            Directory.Delete(dir, true);
        }
    }
}
