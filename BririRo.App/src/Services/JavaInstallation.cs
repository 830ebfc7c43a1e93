/*
 * Records one Java runtime's path, major version and origin, with a display label.
 */
namespace BririRo.App.Services;
public sealed record JavaInstallation(string Path, int Major, string Source)
{
    public string Label => $"Java {Major} · {Source}";
}
