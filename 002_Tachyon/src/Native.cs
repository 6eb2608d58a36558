/*
 * Declares the Windows API entry points and constants the app calls, with sequential-layout
 * structs whose field order and sizes must match the native layouts byte for byte. Process
 * functions take a handle from OpenProcess, opened with the right the call needs, and each handle
 * needs CloseHandle afterwards. Declarations with CharSet.Unicode marshal strings as UTF-16.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Tachyon
{
    /// <summary>The Windows API calls the app shares, with the constants they take.</summary>
    public static class Native
    {
        // Process access rights.
        public const uint PROCESS_QUERY_LIMITED = 0x1000;      // PROCESS_QUERY_LIMITED_INFORMATION
        /// <summary>
        /// SetPriorityClass and SetProcessInformation need this right; the limited query right is
        /// enough for GetPriorityClass, GetProcessTimes and QueryFullProcessImageNameW.
        /// </summary>
        public const uint PROCESS_SET_INFORMATION = 0x0200;

        // Priority classes.
        public const uint NORMAL_PRIORITY_CLASS = 0x20;
        /// <summary>
        /// Priority classes are separate bits, not an ordered scale: 0x4000 is below normal yet
        /// numerically larger than 0x20, so compare them for equality, never by size.
        /// </summary>
        public const uint BELOW_NORMAL_PRIORITY_CLASS = 0x4000;
        public const uint ABOVE_NORMAL_PRIORITY_CLASS = 0x8000;

        // Power throttling (EcoQoS): the PROCESS_INFORMATION_CLASS and the THROTTLE_STATE values.
        public const int ProcessPowerThrottling = 4;
        public const uint THROTTLE_STATE_VERSION = 1;
        /// <summary>
        /// Set in ControlMask, this bit takes control of execution-speed throttling; also setting
        /// it in StateMask turns EcoQoS on, and leaving it clear there turns it off.
        /// </summary>
        public const uint THROTTLE_EXECUTION_SPEED = 1;

        // SetThreadExecutionState flags.
        public const uint ES_CONTINUOUS = 0x80000000;
        /// <summary>
        /// Without ES_CONTINUOUS a call only resets the idle timer once; with it, the flags hold
        /// until the thread calls again with ES_CONTINUOUS alone.
        /// </summary>
        public const uint ES_SYSTEM_REQUIRED = 0x1;
        public const uint ES_DISPLAY_REQUIRED = 0x2;

        // CREATE_WAITABLE_TIMER_HIGH_RESOLUTION and the full access right for the timer.
        public const uint CREATE_HIGH_RES = 0x2;
        public const uint TIMER_ALL_ACCESS = 0x1F0003;

        // --- user32 ---
        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// The callback returns true to keep going and false to stop early.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int pid);
        /// <summary>
        /// dd.cb must be set before the call; devNum counts up from 0 until the call returns false.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool EnumDisplayDevicesW(string device, uint devNum, ref DISPLAY_DEVICE dd, uint flags);
        /// <summary>
        /// modeNum -1 (ENUM_CURRENT_SETTINGS) reads the current mode; dm.dmSize must be set first.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool EnumDisplaySettingsW(string device, int modeNum, ref DEVMODE dm);
        /// <summary>
        /// Returns 0 (DISP_CHANGE_SUCCESSFUL) on success and a negative code on failure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int ChangeDisplaySettingsExW(string device, ref DEVMODE dm, IntPtr hwnd, uint flags, IntPtr lParam);

        // --- kernel32 ---
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool QueryFullProcessImageNameW(IntPtr hProcess, uint flags, StringBuilder name, ref uint size);
        /// <summary>
        /// Returns IntPtr.Zero on failure; Marshal.GetLastWin32Error then gives the reason.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr h);
        /// <summary>
        /// All four are FILETIME values in 100-ns units; kernel and user are cumulative CPU time,
        /// so load comes from their change over elapsed time.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint GetPriorityClass(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetPriorityClass(IntPtr h, uint priorityClass);
        /// <summary>
        /// size is Marshal.SizeOf of THROTTLE_STATE, 12 bytes, with ProcessPowerThrottling as
        /// infoClass.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetProcessInformation(IntPtr h, int infoClass, ref THROTTLE_STATE info, int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetProcessInformation(IntPtr h, int infoClass, ref THROTTLE_STATE info, int size);
        [DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint flags);
        [DllImport("kernel32.dll")]
        public static extern bool QueryPerformanceCounter(out long count);
        /// <summary>
        /// Ticks divided by the frequency give seconds: 3,000,000 ticks at 10,000,000 Hz is 0.3 s.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool QueryPerformanceFrequency(out long freq);
        /// <summary>
        /// A call with a zero-length buffer fails but reports the size needed in returnedLength,
        /// for a second call with a buffer that big.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetSystemCpuSetInformation(IntPtr info, uint bufferLength, out uint returnedLength, IntPtr process, uint flags);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetThreadSelectedCpuSets(IntPtr thread, uint[] cpuSetIds, uint count);
        /// <summary>
        /// Returns a pseudo-handle that means the calling thread only and needs no CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentThread();
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateEventW(IntPtr attrs, bool manualReset, bool initialState, IntPtr name);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateWaitableTimerExW(IntPtr attrs, IntPtr name, uint flags, uint access);
        /// <summary>
        /// A negative dueTime is relative, in 100-ns units: -10000 is 1 ms. A period of 0 fires
        /// once.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetWaitableTimer(IntPtr timer, ref long dueTime, int period, IntPtr routine, IntPtr arg, bool resume);
        /// <summary>
        /// Returns 0 when the object is signalled and 0x102 on timeout.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr h, uint ms);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetEvent(IntPtr h);
        /// <summary>
        /// type is 1 for legacy BIOS and 2 for UEFI.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool GetFirmwareType(out int type);
        /// <summary>
        /// ACLineStatus is 0 offline, 1 online, 255 unknown; BatteryLifePercent is 255 when
        /// unknown.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS s);

        // --- ntdll ---
        [DllImport("ntdll.dll")]
        public static extern int NtQueryPerformanceCounter(out long counter, IntPtr frequency);

        // --- powrprof ---
        [DllImport("powrprof.dll")]
        public static extern uint CallNtPowerInformation(int level, IntPtr inBuf, uint inLen, IntPtr outBuf, uint outLen);

        // --- iphlpapi ---
        [DllImport("iphlpapi.dll")]
        public static extern uint GetBestInterface(uint destAddr, out uint ifIndex);

        // --- shell32 ---
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHQueryRecycleBinW(string rootPath, ref SHQUERYRBINFO info);
        /// <summary>
        /// Returns an HRESULT, 0 on success.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHEmptyRecycleBinW(IntPtr hwnd, string rootPath, uint flags);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Right and Bottom lie just outside the rectangle, so width is Right - Left.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }

    /// <summary>PROCESS_POWER_THROTTLING_STATE.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct THROTTLE_STATE
    {
        /// <summary>
        /// Version must be THROTTLE_STATE_VERSION or the calls fail.
        /// </summary>
        public uint Version, ControlMask, StateMask;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        /// <summary>
        /// Seconds, or -1 when unknown.
        /// </summary>
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    /// <summary>The 64-bit layout (24 bytes); the exe runs as a 64-bit process.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SHQUERYRBINFO
    {
        /// <summary>
        /// Must be 24 before the query; sequential layout puts 4 padding bytes after it, so i64Size
        /// sits at offset 8.
        /// </summary>
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAY_DEVICE
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf of the struct, 840 bytes (4 + 64 + 256 + 4 + 256 + 256).
        /// </summary>
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>DEVMODEW with the display part of its union.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        /// <summary>
        /// dmSize must be set to the marshalled size before EnumDisplaySettingsW; dmDriverExtra 0
        /// means no driver-private bytes follow.
        /// </summary>
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        /// <summary>
        /// dmFields bits tell ChangeDisplaySettingsExW which members to apply, such as width,
        /// height and frequency.
        /// </summary>
        public uint dmFields;
        /// <summary>
        /// These fields through dmDisplayFixedOutput fill the display branch of the union in place
        /// of the printer fields.
        /// </summary>
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        /// <summary>
        /// dmDisplayFrequency is in hertz; dmPelsWidth and dmPelsHeight are in pixels.
        /// </summary>
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
