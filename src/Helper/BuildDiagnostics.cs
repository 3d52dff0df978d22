using System.Diagnostics;

namespace DalroTia.Resources.Helper;

/// <summary>
/// Compile-time switch for diagnostics. <see cref="WriteLine(string)"/> calls are compiled out
/// of release builds.
/// </summary>
internal static class BuildDiagnostics
{
    public const bool IsDevBuild = false;

    /// <summary>
    /// Calls, including evaluation of their arguments, are removed unless DEBUG is defined.
    /// </summary>
    [Conditional("DEBUG")]
    public static void WriteLine(string message)
    {
    }

    [Conditional("DEBUG")]
    public static void WriteLine(string format, params object?[] args)
    {
    }
}
