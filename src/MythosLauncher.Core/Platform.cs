using System.Runtime.InteropServices;

namespace MythosLauncher.Core;

/// The machine a version is installed for, named the way Mojang's rules and runtime index name it.
public sealed record Platform(string Os, string Arch, string OsVersion)
{
    /// <summary>
    /// Arch is the Architecture enum name lower-cased, e.g. X64 gives "x64" and Arm64 gives
    /// "arm64", which is the form rules and JavaRuntimeKey compare against.
    /// </summary>
    public static Platform Current { get; } = new(
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx" : "linux",
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        Environment.OSVersion.Version.ToString());

    public bool IsWindows => Os == "windows";
    /// <summary>
    /// Only "x86" and "arm" count as 32-bit; every other architecture, including unknown ones,
    /// reports 64.
    /// </summary>
    public string ArchBits => Arch is "x86" or "arm" ? "32" : "64";
    public string ClasspathSeparator => IsWindows ? ";" : ":";

    // key of Mojang's java-runtime index
    public string JavaRuntimeKey => (Os, Arch) switch
    {
        ("windows", _) => "windows-" + Arch,
        ("osx", "arm64") => "mac-os-arm64",
        ("osx", _) => "mac-os",
        ("linux", "x64") => "linux",
        ("linux", "x86") => "linux-i386",
        _ => Os + "-" + Arch,
    };

    public override string ToString() => Os + "-" + Arch;
}
