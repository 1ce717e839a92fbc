using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Acc.App.UI.Services
{
    /// <summary>
    /// Detects ACC's display mode and switches it to a borderless full-screen window,
    /// so that the overlay stays visible on top of the game.
    /// </summary>
    public static class AccDisplayMode
    {
        // SHQueryUserNotificationState: QUNS_RUNNING_D3D_FULL_SCREEN.
        const int QunsRunningD3DFullScreen = 3;

        const string AccProcessName = "AC2-Win64-Shipping";

        public static string IniPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "AC2", "Saved", "Config", "WindowsNoEditor", "GameUserSettings.ini");

        /// <summary>
        /// true  — the foreground window is ACC and SHQueryUserNotificationState reports
        ///         "running D3D full screen" (exclusive fullscreen);
        /// false — ACC is the foreground window but not in exclusive fullscreen;
        /// null  — ACC isn't the foreground window right now, so the state is unknown.
        /// </summary>
        public static bool? ForegroundAccIsExclusive()
        {
            nint hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return null;
            GetWindowThreadProcessId(hwnd, out int pid);
            try
            {
                using var p = Process.GetProcessById(pid);
                if (!p.ProcessName.Equals(AccProcessName, StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            int hr = SHQueryUserNotificationState(out int state);
            // The shell state is system-wide; it is only read as ACC's because ACC was confirmed
            // as the foreground process just above. A failing HRESULT reads as false, not null.
            return hr == 0 && state == QunsRunningD3DFullScreen;
        }

        [DllImport("shell32.dll")] static extern int SHQueryUserNotificationState(out int state);
        [DllImport("user32.dll")] static extern nint GetForegroundWindow();
        [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(nint hWnd, out int processId);

        public static bool IsAccRunning()
        {
            var procs = Process.GetProcessesByName(AccProcessName);
            // The arrays hold process handles, which are released right away; only the count is
            // needed.
            foreach (var p in procs) p.Dispose();
            return procs.Length > 0;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode devMode);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public short SpecVersion, DriverVersion, Size, DriverExtra;
            public int Fields;
            public int PositionX, PositionY;
            public int DisplayOrientation, DisplayFixedOutput;
            public short Color, Duplex, YResolution, TTOption, Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
            public short LogPixels;
            public int BitsPerPel, PelsWidth, PelsHeight;
            public int DisplayFlags, DisplayFrequency;
            public int IcmMethod, IcmIntent, MediaType, DitherType;
            public int Reserved1, Reserved2;
            public int PanningWidth, PanningHeight;
        }

        /// <summary>Native size of the main display (EnumDisplaySettings(NULL, ENUM_CURRENT_SETTINGS)).</summary>
        public static (int Width, int Height)? PrimaryMonitorResolution()
        {
            // The Size field must be set to the struct size before the call or the call is
            // rejected; the field order below must follow the native DEVMODEW layout so that the
            // offsets line up.
            var dm = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            // ModeNum -1 is ENUM_CURRENT_SETTINGS, and a null device name means the display the
            // calling thread runs on. A zero width is treated as a failed query, and no resolution
            // keys are written.
            if (!EnumDisplaySettings(null, -1, ref dm) || dm.PelsWidth <= 0) return null;
            return (dm.PelsWidth, dm.PelsHeight);
        }

        /// <summary>
        /// Sets ACC's GameUserSettings.ini to windowed fullscreen mode at the given
        /// (or main display's) resolution. Line-level edit only (keeps the rest of
        /// the config formatting verbatim), and keeps a dated .bak alongside the file.
        ///
        /// Returns (ok, message). Refuses if ACC is running — the game rewrites
        /// its settings on exit, which would undo the change.
        /// </summary>
        public static (bool Ok, string Message) SwitchToBorderless(
            string? iniPath = null, bool checkRunning = true, (int Width, int Height)? resolution = null)
        {
            if (checkRunning && IsAccRunning())
                return (false, "Сначала закройте ACC — игра перезаписывает свои настройки при выходе.");
            string ini = iniPath ?? IniPath;
            if (!File.Exists(ini))
                return (false, "Не найден файл настроек ACC:\n" + ini + "\nЗапустите игру хотя бы раз.");

            var lines = File.ReadAllLines(ini).ToList();
            // The backup is taken before any edit, and the name has one-second resolution; a
            // second run within the same second throws because overwrite is false, and the ini is
            // then left untouched.
            File.Copy(ini, ini + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), overwrite: false);

            int secIdx = lines.FindIndex(l =>
                l.Trim().Equals("[/Script/Engine.GameUserSettings]", StringComparison.OrdinalIgnoreCase));
            // With no section header present, one is appended at the end of the file so that the
            // keys added below land under it.
            if (secIdx < 0) { lines.Add("[/Script/Engine.GameUserSettings]"); secIdx = lines.Count - 1; }

            var resOpt = resolution ?? PrimaryMonitorResolution();
            var props = new List<(string Key, string Val)>
            {
                ("FullscreenMode", "1"),
                ("LastConfirmedFullscreenMode", "1"),
                ("PreferredFullscreenMode", "1"),
            };
            // When no resolution is known, only the mode keys change and the game keeps its
            // previous size.
            if (resOpt is { } r)
            {
                props.Add(("ResolutionSizeX", r.Width.ToString()));
                props.Add(("ResolutionSizeY", r.Height.ToString()));
                props.Add(("LastUserConfirmedResolutionSizeX", r.Width.ToString()));
                props.Add(("LastUserConfirmedResolutionSizeY", r.Height.ToString()));
            }
            foreach (var (key, val) in props)
            {
                // The search starts after the section header but is not bounded by the next
                // section, so a key that only appears in a later section is rewritten there
                // instead of being added here.
                int li = lines.FindIndex(secIdx + 1, l =>
                    l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
                if (li >= 0) lines[li] = key + "=" + val;
                else lines.Insert(secIdx + 1, key + "=" + val);
            }

            File.WriteAllLines(ini, lines);
            string resInfo = resOpt is { } r2 ? $" {r2.Width}×{r2.Height}" : "";
            return (true,
                $"Готово: ACC переключена в оконный режим{resInfo} — игра откроется на весь экран без рамки, и оверлей Ctrl+H будет виден поверх неё.\n\n" +
                "Если в настройках видео ACC снова включить полноэкранный режим, оверлей опять пропадёт — тогда нажмите эту кнопку ещё раз.");
        }
    }
}
