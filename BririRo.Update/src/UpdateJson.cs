using System.Text.Json;

namespace BririRo.Update;

public static class UpdateJson{
  /// Web defaults: camelCase names, case-insensitive reads.
  public static JsonSerializerOptions Options{get;}=new(JsonSerializerDefaults.Web);
  public static T Read<T>(string path){using var s=File.OpenRead(path);
    return JsonSerializer.Deserialize<T>(s,Options)??throw new InvalidDataException("JSON 文件为空："+path);}
  /// Written through UpdateClient.WriteBytes: temp file, flushed to disk, moved over the target.
  public static void WriteDurable<T>(string path,T value)=>UpdateClient.WriteBytes(path,JsonSerializer.SerializeToUtf8Bytes(value,Options));
}
