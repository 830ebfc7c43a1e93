using Xunit;
using BririRo.Core.Models;
using BririRo.Core.Services;

namespace BririRo.Tests.Core;

public class CoreModelTests
{
    [Fact]
    public void InstancePreferencesOverrideOnlyWhatTheySet()
    {
        var global = new LauncherSettings { JavaPath = "/java/global", MemoryMiB = 4096, AutoMemory = true, WindowWidth = 1600, JvmArguments = "-Dx=1" };
        // Preferences that set only a name and isolation leave every launcher setting alone, so
        // the result equals the global settings.
        var inherited = new InstancePreferences(DisplayName: "名字", Isolated: true).ApplyTo(global);
        Assert.Equal(global, inherited);
        var applied = new InstancePreferences(JavaPath: "/java/17", MemoryMiB: 2048, WindowHeight: 900).ApplyTo(global);
        Assert.Equal("/java/17", applied.JavaPath);
        Assert.Equal(2048, applied.MemoryMiB);
        // Setting a memory size turns automatic memory off, even though the global settings have
        // it on.
        Assert.False(applied.AutoMemory);
        Assert.Equal(1600, applied.WindowWidth);
        Assert.Equal(900, applied.WindowHeight);
        Assert.Equal("-Dx=1", applied.JvmArguments);
        // Validate refuses a memory size of 256 MiB.
        Assert.Throws<InvalidDataException>(() => new InstancePreferences(MemoryMiB: 256).Validate());
    }

    [Fact]
    public void OfflineUuidIsTheNameBasedMd5OfOfflinePlayer()
    {
        // Expected value computed separately: UUID v3 of MD5("OfflinePlayer:Notch").
        Assert.Equal(Guid.Parse("b50ad385-829d-3141-a216-7e7d7539ba7f"), OfflineAccount.CreateUuid("Notch"));
        // A two-letter name is refused rather than turned into a UUID.
        Assert.Throws<ArgumentException>(() => OfflineAccount.CreateUuid("No"));
    }

    [Fact]
    public void MemoryRecommendationLeavesTheSystemRoom()
    {
        // These pinned values fix the recommendation for each total and available pair;
        // ForCurrentMachine below is held to 1024–8192 MiB.
        Assert.Equal(8192, MemoryBudget.Recommend(32768, 30000));
        Assert.Equal(6144, MemoryBudget.Recommend(8192, 0));
        Assert.Equal(1792, MemoryBudget.Recommend(8192, 3000));
        Assert.Equal(1024, MemoryBudget.Recommend(2048, 1500));
        var memory = MemoryBudget.ReadAvailability();
        Assert.True(memory.TotalMiB > 0 && memory.AvailableMiB <= memory.TotalMiB);
        Assert.InRange(MemoryBudget.ForCurrentMachine(), 1024, 8192);
    }
}
