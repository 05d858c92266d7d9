#if NETFRAMEWORK
using System.Runtime.InteropServices;

namespace MythosLauncher.Core;

/// net48 only: the .NET APIs the core calls that neither the framework nor Polyfill have.
internal static class Compat
{
    extension(BinaryWriter writer)
    {
        public void Write(ReadOnlySpan<byte> buffer) => writer.Write(buffer.ToArray());
    }

    extension(File)
    {
        // Unix only (JavaRuntimeManager recreates the runtime's links there): libc's symlink
        public static FileSystemInfo CreateSymbolicLink(string path, string pathToTarget)
        {
            if (symlink(pathToTarget, path) != 0)
                throw new IOException($"could not link {path} to {pathToTarget} (errno {Marshal.GetLastWin32Error()})");
            return new FileInfo(path);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int symlink(string target, string linkPath);
}
#endif
