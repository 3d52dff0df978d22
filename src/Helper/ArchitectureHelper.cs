using System;
using System.Runtime.InteropServices;

namespace DalroTia.Resources.Helper;

/// <summary>
/// OS / process architecture for diagnostics and update fallback.
/// </summary>
public static class ArchitectureHelper
{
    /// <summary>Native instruction set of the running Windows.</summary>
    public static Architecture OsArchitecture => RuntimeInformation.OSArchitecture;

    /// <summary>Instruction set of the current process (may differ from the OS under emulation).</summary>
    public static Architecture ProcessArchitecture => RuntimeInformation.ProcessArchitecture;

    /// <summary>Windows on ARM — real native Arm64.</summary>
    public static bool IsWindowsArm64() => OsArchitecture == Architecture.Arm64;

    /// <summary>Extra lines for About / diagnostics (x64 = 64-bit family, not ARM vs Intel).</summary>
    public static string FormatDiagnosticsLines() =>
        $"\nx64:{Environment.Is64BitOperatingSystem}" +
        $"\nos_arch:{OsArchitecture}" +
        $"\nprocess_arch:{ProcessArchitecture}";

    /// <summary>
    /// Update fallback URL: 64-bit OS / Windows ARM use the win64 link; the x86 link only for true 32-bit OS.
    /// </summary>
    public static string ResolveUpdateRequestUrl()
    {
        // Arm64 Windows also gets the 64-bit link; only a 32-bit OS reaches the x86 branch.
        if (Environment.Is64BitOperatingSystem || IsWindowsArm64())
        {
            // A null, empty or whitespace server value falls back to the fixed 64-bit link.
            return string.IsNullOrWhiteSpace(App.GlobalVariable.ServerVariable.url_download_x64)
                ? "https://downloads.example/win64"
                : App.GlobalVariable.ServerVariable.url_download_x64;
        }

        // The same blank rule applies to the 32-bit link.
        return string.IsNullOrWhiteSpace(App.GlobalVariable.ServerVariable.url_download_x86)
            ? "https://downloads.example/win32"
            : App.GlobalVariable.ServerVariable.url_download_x86;
    }

    /// <summary>
    /// UI hint for Windows on ARM devices: recommend the x64 package.
    /// </summary>
    public static string ArmInstallHint { get; } =
        "This device is Windows on ARM. Please install the 64-bit (x64) DalroTia package — it runs via Windows 11 Prism. "
        + "Current builds are self-contained and usually do not need .NET Desktop Runtime. "
        + "If install asks for a runtime, install .NET 8 Desktop Runtime x64 first; only install Arm64 runtime if the installer explicitly requires it.";
}
