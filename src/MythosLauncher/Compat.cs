#if NETFRAMEWORK
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MythosLauncher;

/// net48 stand-in for .NET's GCMemoryInfo: only the machine's physical memory.
internal readonly record struct GCMemoryInfo(long TotalAvailableMemoryBytes);

/// net48 only: the .NET APIs the window calls that neither the framework nor Polyfill have.
internal static class Compat
{
    extension(GC)
    {
        /// Physical memory: GlobalMemoryStatusEx on Windows, /proc/meminfo's MemTotal elsewhere (Mono).
        public static GCMemoryInfo GetGCMemoryInfo()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                return GlobalMemoryStatusEx(ref m) ? new((long)m.TotalPhys) : throw new InvalidOperationException("GlobalMemoryStatusEx failed");
            }
            var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            return new(long.Parse(line.Split([' '], StringSplitOptions.RemoveEmptyEntries)[1]) * 1024);
        }
    }

    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(TextBox box)
    {
        /// Dim hint shown while the box is empty and unfocused, like .NET's; Text is left alone.
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var l) ? l.Text : "";
            set
            {
                if (!Placeholders.TryGetValue(box, out var hint))
                {
                    // Mono draws the border inside the client area and the text 2 px in from it
                    hint = new Label
                    {
                        UseMnemonic = false, AutoEllipsis = true, Cursor = Cursors.IBeam, TextAlign = ContentAlignment.MiddleLeft,
                        Padding = new Padding(Type.GetType("Mono.Runtime") != null ? 1 : 0, 0, 0, 0),
                        ForeColor = Theme.Dim, BackColor = box.BackColor, Font = box.Font,
                    };
                    void Place() => hint.Bounds = new Rectangle(1, 1, box.ClientSize.Width - 2, box.ClientSize.Height - 2);
                    hint.MouseDown += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => Sync(box, hint);
                    box.GotFocus += (_, _) => Sync(box, hint);
                    box.LostFocus += (_, _) => Sync(box, hint);
                    box.Resize += (_, _) => Place();
                    box.FontChanged += (_, _) => hint.Font = box.Font;
                    box.BackColorChanged += (_, _) => hint.BackColor = box.BackColor;
                    Place();
                    box.Controls.Add(hint);
                    Placeholders.Add(box, hint);
                }
                hint.Text = value ?? "";
                Sync(box, hint);
            }
        }
    }

    private static void Sync(TextBox box, Label hint) => hint.Visible = box.TextLength == 0 && !box.Focused && hint.Text.Length > 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
}
#endif
