/*
 * Validates the data-pack format numbers declared by a client and by a pack, and decides whether a
 * pack plan fits the client. ReadClient yields a major/minor version. ReadPackage yields legacy
 * format numbers plus an optional modern min/max range. RequireCompatible judges a plan by the
 * modern range from major 82 upward, and by the legacy numbers below it. Malformed or
 * contradictory input throws InvalidDataException.
 */
using System.IO;
using System.Text.Json;
namespace BririRo.App.Services;
internal static class DataPackFormats
{
    /// <summary>
    /// Accepts only a JSON number that fits in Int32 and is at least minimum, so 1.5, a quoted "15"
    /// or 0 with minimum 1 all throw.
    /// </summary>
    private static int Integer(JsonElement value, string field, int minimum = 0)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int result) || result < minimum)
        {
            throw new InvalidDataException($"数据包格式字段 {field} 必须是有效整数。");
        }
        return result;
    }

    public static PackFormatVersion ReadClient(JsonElement client)
    {
        if (!client.TryGetProperty("pack_version", out JsonElement pack) || pack.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("当前客户端没有数据包格式信息。");
        }
        // A single data number carries no minor part, so it maps to minor 0. Mixing it with
        // data_major/data_minor is rejected as contradictory.
        if (pack.TryGetProperty("data", out JsonElement major))
        {
            if (pack.TryGetProperty("data_major", out _) || pack.TryGetProperty("data_minor", out _))
            {
                throw new InvalidDataException("客户端存在互相矛盾的数据包格式声明。");
            }
            return new PackFormatVersion(Integer(major, "data", 1), 0);
        }
        if (!pack.TryGetProperty("data_major", out JsonElement dataMajor) || !pack.TryGetProperty("data_minor", out JsonElement dataMinor))
        {
            throw new InvalidDataException("无法识别客户端的数据包主/次版本。");
        }
        var version = new PackFormatVersion(Integer(dataMajor, "data_major", 1), Integer(dataMinor, "data_minor", 0));
        // Minor versions count only from major 82: 81.0 passes and 81.1 throws.
        if (version.Major < 82 && version.Minor != 0)
        {
            throw new InvalidDataException("旧数据包主版本不能包含新的次版本。");
        }
        return version;
    }

    /// <summary>
    /// A missing minor becomes 0 for the lower bound and int.MaxValue for the upper one. So
    /// max_format 82 or [82] covers every 82.x, while [82, 3] stops at 82.3.
    /// </summary>
    private static PackFormatVersion Bound(JsonElement value, bool maximum)
    {
        if (value.ValueKind == JsonValueKind.Number)
        {
            return new PackFormatVersion(Integer(value, "主版本", 1), maximum ? int.MaxValue : 0);
        }
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() is < 1 or > 2)
        {
            throw new InvalidDataException("min_format/max_format 应为整数或一至两个整数的数组。");
        }
        return new PackFormatVersion(Integer(value[0], "主版本", 1),
            value.GetArrayLength() == 2 ? Integer(value[1], "次版本", 0) : maximum ? int.MaxValue : 0);
    }

    /// <summary>
    /// Without supported_formats the range collapses to pack_format, so 15 gives (15, 15, 15). With
    /// [10, 20] it gives (15, 10, 20), but pack_format 25 with [10, 20] throws because the range
    /// must contain the format.
    /// </summary>
    private static (int Format, int Minimum, int Maximum) Legacy(JsonElement pack)
    {
        if (!pack.TryGetProperty("pack_format", out JsonElement packFormat))
        {
            throw new InvalidDataException("面向旧游戏版本的数据包缺少 pack_format。");
        }
        int format = Integer(packFormat, "pack_format", 1);
        if (!pack.TryGetProperty("supported_formats", out JsonElement supported))
        {
            return (format, format, format);
        }
        int minimum, maximum;
        if (supported.ValueKind == JsonValueKind.Number) minimum = maximum = Integer(supported, "supported_formats", 1);
        else if (supported.ValueKind == JsonValueKind.Array && supported.GetArrayLength() == 2)
        {
            minimum = Integer(supported[0], "supported_formats 最小值", 1);
            maximum = Integer(supported[1], "supported_formats 最大值", 1);
        }
        else if (supported.ValueKind == JsonValueKind.Object &&
                 supported.TryGetProperty("min_inclusive", out JsonElement lower) && supported.TryGetProperty("max_inclusive", out JsonElement upper))
        {
            minimum = Integer(lower, "min_inclusive", 1); maximum = Integer(upper, "max_inclusive", 1);
        }
        else throw new InvalidDataException("无法识别 supported_formats。");
        if (maximum < minimum || format < minimum || format > maximum) throw new InvalidDataException("数据包旧格式范围无效或未包含主格式。");
        return (format, minimum, maximum);
    }

    public static DataPackFormatDeclaration ReadPackage(JsonElement pack)
    {
        bool hasMinimum = pack.TryGetProperty("min_format", out JsonElement minValue);
        bool hasMaximum = pack.TryGetProperty("max_format", out JsonElement maxValue);
        if (!hasMinimum && !hasMaximum)
        {
            var legacy = Legacy(pack);
            return new DataPackFormatDeclaration(legacy.Format, legacy.Minimum, legacy.Maximum, null);
        }
        if (!hasMinimum || !hasMaximum) throw new InvalidDataException("新格式数据包必须同时声明 min_format 和 max_format。");
        PackFormatVersion minimum = Bound(minValue, false), maximum = Bound(maxValue, true);
        if (minimum.CompareTo(maximum) > 0) throw new InvalidDataException("数据包最小格式高于最大格式。");
        PackFormatRange range = new(minimum, maximum);
        // A range reaching below 82 must still serve older clients, so the legacy fields are
        // required too, and Legacy also demands pack_format.
        if (minimum.Major < 82)
        {
            if (!pack.TryGetProperty("supported_formats", out _)) throw new InvalidDataException("兼容旧游戏的数据包仍须声明 supported_formats 与 pack_format。");
            var legacy = Legacy(pack);
            return new DataPackFormatDeclaration(legacy.Format, legacy.Minimum, legacy.Maximum, range);
        }
        if (pack.TryGetProperty("supported_formats", out _)) throw new InvalidDataException("仅面向数据包格式 82 及以后的包不能包含 supported_formats。");
        // Here pack_format is optional, but when it is given it must lie between the majors of the
        // bounds, for example 83 for 82.0 to 85.x.
        if (pack.TryGetProperty("pack_format", out JsonElement packFormat))
        {
            int format = Integer(packFormat, "pack_format", 1);
            if (format < minimum.Major || format > maximum.Major) throw new InvalidDataException("可选 pack_format 与声明范围不符。");
        }
        // A modern-only pack has format 0. RequireCompatible rejects Format <= 0 on pre-82
        // clients, so such packs only match clients at 82 or later.
        return new DataPackFormatDeclaration(0, minimum.Major, maximum.Major, range);
    }

    public static void RequireCompatible(DataPackPlan plan, PackFormatVersion current)
    {
        // Clients at 82 or later check only the modern range, by major and minor. A plan whose
        // ModernFormats is null is refused.
        if (current.Major >= 82)
        {
            if (plan.ModernFormats?.Contains(current) != true)
            {
                throw new InvalidDataException($"不兼容：当前数据包格式 {current}，需要包含该主/次版本的 min_format/max_format 声明。");
            }
            return;
        }
        // && binds tighter than ||, so clients below major 18 need the exact pack_format. With
        // Format 15, MinFormat 10 and MaxFormat 20, client 16 passes, client 12 fails (it is below
        // 18 and not 15), and client 21 fails the range.
        if (plan.Format <= 0 || current.Major < plan.MinFormat || current.Major > plan.MaxFormat || current.Major < 18 && current.Major != plan.Format || plan.ModernFormats?.Contains(current) == false)
        {
            throw new InvalidDataException($"不兼容：当前数据包格式 {current}，所选包未声明兼容该版本。");
        }
    }
}
