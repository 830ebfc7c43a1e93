using Xunit;
using System.Buffers.Binary;
using System.Text;
using BririRo.Core.Services;
using fNbt;

namespace BririRo.Tests.Core;

public class ServerListPresetTests
{
    // servers.dat as the game writes it: uncompressed big-endian NBT, root "" holding the list "servers".
    static byte[] ServersDat(params (string Name, string Ip)[] servers)
    {
        var data = new List<byte>();
        // NBT string lengths are big-endian 16-bit prefixes, written through this helper.
        void Short(int v) { var b = new byte[2]; BinaryPrimitives.WriteInt16BigEndian(b, (short)v); data.AddRange(b); }
        void Int(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); data.AddRange(b); }
        void Str(string s) { var b = Encoding.UTF8.GetBytes(s); Short(b.Length); data.AddRange(b); }
        // NBT tag ids: 10 compound, 9 list, 8 string, 1 byte, 0 end. The root compound has an
        // empty name.
        data.Add(10); Str("");
        // A list header gives its element type, here compound, and then its count.
        data.Add(9); Str("servers"); data.Add(10); Int(servers.Length);
        foreach (var (name, ip) in servers)
        {
            data.Add(8); Str("name"); Str(name);
            data.Add(8); Str("ip"); Str(ip);
            // acceptTextures lets the test check that fields the preset does not touch survive the
            // rewrite.
            data.Add(1); Str("acceptTextures"); data.Add(1);
            data.Add(0);
        }
        data.Add(0);
        return data.ToArray();
    }

    static NbtList ReadServers(string path)
    {
        var file = new NbtFile();
        file.LoadFromFile(path);
        // The cast throws if "servers" is missing or not a list.
        return (NbtList)file.RootTag["servers"]!;
    }

    [Fact]
    public async Task AddsTheCommunityServerOnceAndKeepsExistingEntries()
    {
        using var temp = new CoreTempDirectory();
        string path = Path.Combine(temp.Path, "servers.dat");
        // Two existing entries, one with a non-ASCII name and a custom port, must survive
        // unchanged and in order.
        File.WriteAllBytes(path, ServersDat(("好友服", "friends.example:25566"), ("Local", "localhost")));

        Assert.Equal(ServerPresetResult.Added, await ServerListPreset.EnsureAsync(temp.Path, CancellationToken.None));
        // The second call must find the entry and add nothing, so the count stays at 3.
        Assert.Equal(ServerPresetResult.AlreadyPresent, await ServerListPreset.EnsureAsync(temp.Path, CancellationToken.None));

        var servers = ReadServers(path);
        Assert.Equal(3, servers.Count);
        var first = (NbtCompound)servers[0];
        Assert.Equal("好友服", ((NbtString)first["name"]!).Value);
        Assert.Equal("friends.example:25566", ((NbtString)first["ip"]!).Value);
        Assert.Equal(1, ((NbtByte)first["acceptTextures"]!).Value);
        Assert.Equal("localhost", ((NbtString)((NbtCompound)servers[1])["ip"]!).Value);
        Assert.Equal("community.example", ((NbtString)((NbtCompound)servers[2])["ip"]!).Value);
        // A first byte of 0x0A is a bare compound tag, so the file was written uncompressed.
        Assert.Equal(0x0A, File.ReadAllBytes(path)[0]);
    }

    [Fact]
    public async Task TreatsTheAddressWithDefaultPortAsPresent()
    {
        using var temp = new CoreTempDirectory();
        string path = Path.Combine(temp.Path, "servers.dat");
        // An upper-case host with the explicit default port counts as the same server. Identical
        // bytes afterwards show the file was not rewritten.
        byte[] original = ServersDat(("Harbor", "COMMUNITY.example:25565"));
        File.WriteAllBytes(path, original);
        Assert.Equal(ServerPresetResult.AlreadyPresent, await ServerListPreset.EnsureAsync(temp.Path, CancellationToken.None));
        Assert.Equal(original, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task CreatesTheListWhenTheGameHasNone()
    {
        using var temp = new CoreTempDirectory();
        Assert.Equal(ServerPresetResult.Added, await ServerListPreset.EnsureAsync(temp.Path, CancellationToken.None));
        Assert.Equal(1, ReadServers(Path.Combine(temp.Path, "servers.dat")).Count);
    }

    [Fact]
    public async Task LeavesADamagedListUntouched()
    {
        using var temp = new CoreTempDirectory();
        string path = Path.Combine(temp.Path, "servers.dat");
        // Twenty bytes cut the data partway through the first entry.
        byte[] damaged = ServersDat(("Local", "localhost"))[..20];
        File.WriteAllBytes(path, damaged);
        // The call must fail with an IOException and leave the damaged file byte for byte as it
        // was.
        await Assert.ThrowsAnyAsync<IOException>(() => ServerListPreset.EnsureAsync(temp.Path, CancellationToken.None));
        Assert.Equal(damaged, File.ReadAllBytes(path));
    }
}
