// Stands in for CmlLib.Core's session and launch option types (MSession, MLaunchOption, MArgument): own code written from BririRo's callers.
using System.Security.Cryptography;
using System.Text;
using CmlLib.Core.Auth;

namespace CmlLib.Core.Auth
{
    public sealed class MSession
    {
        public string? Username { get; set; }
        public string? UUID { get; set; }
        public string? AccessToken { get; set; }
        public string? UserType { get; set; }

        /// <summary>An offline player: name-based UUID (as "OfflinePlayer:&lt;name&gt;", version 3) and a placeholder token.</summary>
        public static MSession CreateOfflineSession(string username)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
            hash[6] = (byte)(hash[6] & 0x0f | 0x30); hash[8] = (byte)(hash[8] & 0x3f | 0x80);
            return new MSession { Username = username, UUID = Convert.ToHexString(hash).ToLowerInvariant(), AccessToken = "access_token", UserType = "legacy" };
        }
    }
}

namespace CmlLib.Core.ProcessBuilder
{
    public sealed class MLaunchOption
    {
        public MSession? Session { get; set; }
        public string? JavaPath { get; set; }
        public int MaximumRamMb { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public string? GameLauncherName { get; set; }
        public string? GameLauncherVersion { get; set; }
        public string? ServerIp { get; set; }
        public int ServerPort { get; set; } = 25565;
        public IEnumerable<MArgument>? ExtraJvmArguments { get; set; }
    }

    /// <summary>One or more command-line arguments.</summary>
    public sealed class MArgument(params string[] values)
    {
        public string[] Values { get; } = values;

        /// <summary>Splits a command line on whitespace, keeping double-quoted parts together.</summary>
        public static MArgument FromCommandLine(string commandLine)
        {
            var values = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in commandLine)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted) { if (any) values.Add(current.ToString()); current.Clear(); any = false; }
                else { current.Append(c); any = true; }
            }
            if (any) values.Add(current.ToString());
            return new MArgument([.. values]);
        }
    }
}
