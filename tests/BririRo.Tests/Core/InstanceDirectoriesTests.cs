using Xunit;
using BririRo.Core.Services;

namespace BririRo.Tests.Core;

public class InstanceDirectoriesTests
{
    [Fact]
    public void SharedUsesTheRootAndIsolatedHasItsOwnFolderOutsideVersions()
    {
        using var temp = new CoreTempDirectory();
        // A trailing separator on the root must not change the result, so shared play resolves to
        // the bare root path.
        string root = temp.Path + Path.DirectorySeparatorChar;
        Assert.Equal(temp.Path, InstanceDirectories.Resolve(root, "1.21.4", isolated: false));
        Assert.Equal(temp.Path, InstanceDirectories.Resolve(root, null, isolated: false));
        // The isolated run folder is named by the id and sits two levels under the root, but never
        // in versions/<id>.
        string run = InstanceDirectories.Resolve(root, "1.21.4", isolated: true);
        Assert.Equal(temp.Path, Path.GetDirectoryName(Path.GetDirectoryName(run)));
        Assert.Equal("1.21.4", Path.GetFileName(run));
        Assert.NotEqual(Path.Combine(temp.Path, "versions", "1.21.4"), run);
        // The same call gives the same folder, as WorldSaveService compares it with the session's run folder.
        Assert.Equal(run, InstanceDirectories.Resolve(InstanceDirectories.Resolve(root, "1.21.4", false), "1.21.4", true));
    }

    [Fact]
    public void RefusesIdsThatAreNotOneFolderName()
    {
        // Each id is empty, blank, a parent reference, holds a separator, ends in a dot or holds a
        // colon; each must be refused.
        foreach (string id in new[] { "", " ", "..", "../x", "a/b", "a\\b", "1.20.", "x:y" })
            Assert.Throws<ArgumentException>(() => InstanceDirectories.Resolve(Path.GetTempPath(), id, false));
        // An isolated folder needs an id to name it, so null is refused.
        Assert.Throws<ArgumentException>(() => InstanceDirectories.Resolve(Path.GetTempPath(), null, true));
    }

    [Fact]
    public void ImportedPackIsKnownByTheMarkerInItsRunFolder()
    {
        using var temp = new CoreTempDirectory();
        string id = "BririRo-Pack-1";
        Directory.CreateDirectory(Path.Combine(temp.Path, "versions", id));
        File.WriteAllText(Path.Combine(temp.Path, "versions", id, ".bririro-pack.json"), "{}");
        // A marker in versions/<id> does not count; only the one in the isolated run folder marks
        // an imported pack.
        Assert.False(InstanceDirectories.IsImportedPack(temp.Path, id));
        string run = InstanceDirectories.Resolve(temp.Path, id, true);
        Directory.CreateDirectory(run);
        File.WriteAllText(Path.Combine(run, ".bririro-pack.json"), "{}");
        Assert.True(InstanceDirectories.IsImportedPack(temp.Path, id));
        Assert.False(InstanceDirectories.IsImportedPack(temp.Path, "1.21.4"));
        Assert.False(InstanceDirectories.IsImportedPack(temp.Path, null));
    }
}
