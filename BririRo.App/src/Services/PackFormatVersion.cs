/*
 * Models data-pack pack_format values as major.minor pairs, ordered by major first and then minor,
 * and inclusive ranges of them. A range whose upper minor is int.MaxValue stands for every minor
 * of that major and is printed as "N.*". The declaration record holds the primary number, the
 * legacy bounds and an optional modern range.
 */
namespace BririRo.App.Services;

public readonly record struct PackFormatVersion(int Major, int Minor) : IComparable<PackFormatVersion>
{
    public int CompareTo(PackFormatVersion other)
    {
        // Examples: 2.0 against 1.5 is decided by major (greater), and 1.3 against 1.5 by minor
        // (less).
        return Major != other.Major ? Major.CompareTo(other.Major) : Minor.CompareTo(other.Minor);
    }

    public override string ToString() => $"{Major}.{Minor}";
}

/// <summary>An inclusive data-pack <c>pack_format</c> range.</summary>
public sealed record PackFormatRange(PackFormatVersion Minimum, PackFormatVersion Maximum)
{
    /// <summary>
    /// Both ends are inclusive: with a range of 10.0 to 12.MaxValue, both 12.7 and 10.0 are
    /// contained.
    /// </summary>
    public bool Contains(PackFormatVersion value) => value.CompareTo(Minimum) >= 0 && value.CompareTo(Maximum) <= 0;

    /// <summary>
    /// Minimum 18.0 and Maximum 20.MaxValue print as "18.0–20.*".
    /// </summary>
    public override string ToString() =>
        Maximum.Minor == int.MaxValue
            ? $"{Minimum}–{Maximum.Major}.*"
            : $"{Minimum}–{Maximum}";
}

/// <summary>Both declarations found in a datapack descriptor.</summary>
internal sealed record DataPackFormatDeclaration(int Primary, int LegacyMinimum, int LegacyMaximum, PackFormatRange? Modern);
