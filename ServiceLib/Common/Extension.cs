namespace ServiceLib.Common;

public static class Extension
{
    public static bool IsNullOrEmpty(string? value) => string.IsNullOrEmpty(value);

    public static bool IsNotEmpty(this string? value) => !string.IsNullOrEmpty(value);
}
