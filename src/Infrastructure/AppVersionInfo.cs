using System.Globalization;
using System.Reflection;

namespace selvanex.App.Infrastructure;

/// <summary>
/// The program's version and the comparison of version texts.
/// </summary>
public static class AppVersionInfo
{
    /// <summary>
    /// The bare version, e.g. <c>1.0.42</c>: the informational version without a <c>+build</c>
    /// suffix, or the assembly version in three parts.
    /// </summary>
    public static string Current { get; } = ReadCurrent();

    /// <summary>The version as shown to the user: <c>v</c> + <see cref="Current"/>.</summary>
    public static string DisplayVersion => "v" + Current;

    /// <summary>
    /// Compares dotted numeric versions part by part; a leading <c>v</c> is allowed and missing
    /// parts count as 0. Returns less than, equal to or greater than 0, like a comparer.
    /// </summary>
    public static int Compare(string? a, string? b)
    {
        var left = Parse(a);
        var right = Parse(b);
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var result = (i < left.Length ? left[i] : 0).CompareTo(i < right.Length ? right[i] : 0);
            if (result != 0)
            {
                return result;
            }
        }

        return 0;
    }

    private static long[] Parse(string? version)
    {
        var text = (version ?? string.Empty).Trim().TrimStart('v', 'V');
        return text.Split('.').Select(part =>
        {
            var digits = new string(part.Trim().TakeWhile(char.IsAsciiDigit).ToArray());
            return long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }).ToArray();
    }

    private static string ReadCurrent()
    {
        var assembly = typeof(AppVersionInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            return plus >= 0 ? informational[..plus] : informational;
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
