namespace BririRo.Tests.Core;

/// <summary>A fresh folder under the system temp folder, deleted with its contents on dispose.</summary>
public sealed class CoreTempDirectory : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bririro-core-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() { try { Directory.Delete(Path, true); } catch (DirectoryNotFoundException) { } }
}
