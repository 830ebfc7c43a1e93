/*
 * Loads the embedded trust configuration once, when the static Configuration property is first
 * used, by deserializing an assembly resource with the shared JSON options.
 */
using System.Text.Json;

namespace BririRo.Update;

public static class BuiltInTrust
{
  public static UpdateConfiguration Configuration{get;}=Load();

  private static UpdateConfiguration Load(){
    using var stream=typeof(BuiltInTrust).Assembly
      .GetManifestResourceStream("BririRo.Update.trust.json")!;
    return JsonSerializer.Deserialize<UpdateConfiguration>(stream,UpdateJson.Options)!;
  }
}
