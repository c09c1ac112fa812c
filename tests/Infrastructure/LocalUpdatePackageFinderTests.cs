using System.Security.Cryptography;
using selvanex.App.Infrastructure;

namespace selvanex.App.Tests.Infrastructure;

public sealed class LocalUpdatePackageFinderTests
{
    [Fact]
    public void FindPicksMatchingRecentZipOnly()
    {
        var dir = Directory.CreateTempSubdirectory("selvanex-find-").FullName;
        try
        {
            var package = RandomNumberGenerator.GetBytes(4096);
            var sha = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
            var now = DateTimeOffset.UtcNow;
            // Partial-download suffixes are skipped even when the bytes match. other.zip has the
            // wrong hash, and old.zip matches but is 60 days old.
            File.WriteAllBytes(Path.Combine(dir, "pkg.zip.crdownload"), package);
            File.WriteAllBytes(Path.Combine(dir, "pkg.zip.part"), package);
            File.WriteAllBytes(Path.Combine(dir, "other.zip"), RandomNumberGenerator.GetBytes(4096));
            var old = Path.Combine(dir, "old.zip");
            File.WriteAllBytes(old, package);
            File.SetLastWriteTimeUtc(old, now.UtcDateTime.AddDays(-60));
            // A folder in the list that does not exist is skipped without error.
            var dirs = new[] { Path.Combine(dir, "missing"), dir };

            Assert.Null(LocalUpdatePackageFinder.Find(dirs, sha, package.Length, now));

            var fresh = Path.Combine(dir, "selvanex (1).zip");
            File.WriteAllBytes(fresh, package);
            // The hash comparison ignores case, and a browser-style "(1)" copy is found.
            Assert.Equal(fresh, LocalUpdatePackageFinder.Find(dirs, sha.ToUpperInvariant(), package.Length, now));
            // The size must match exactly when one is given, and a blank hash finds nothing.
            Assert.Null(LocalUpdatePackageFinder.Find(dirs, sha, package.Length + 1, now));
            Assert.Null(LocalUpdatePackageFinder.Find(dirs, " ", null, now));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
