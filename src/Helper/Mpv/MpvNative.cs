using System.Runtime.InteropServices;

namespace DalroTia.Resources.Helper.Mpv;

/// <summary>
/// libmpv 的原生入口：加载 DLL 的 kernel32 函数，以及 MpvClient 通过 GetProcAddress 取得的函数签名、
/// 枚举和事件结构（布局与 libmpv client.h 一致）。
/// </summary>
internal static class MpvNative
{
    /// <summary>
    /// Unicode lets paths with non-ASCII characters load. A 0 result means failure, with the reason
    /// in the last Win32 error.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint LoadLibrary(string path);

    /// <summary>
    /// GetProcAddress exists only in an ANSI form, so the export name is marshalled as ANSI and no
    /// A/W suffix is looked up.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
    public static extern nint GetProcAddress(nint module, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FreeLibrary(nint module);

    /// <summary>
    /// Every delegate is Cdecl to match libmpv's C exports. A mismatched convention unbalances the
    /// stack on 32-bit.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate nint MpvCreate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvInitialize(nint ctx);

    /// <summary>
    /// LPUTF8Str passes names and values as UTF-8, which libmpv expects.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvSetOptionString(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MpvTerminateDestroy(nint ctx);

    /// <summary>args：以 NULL 结尾的 UTF-8 字符串指针数组。</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvCommand(nint ctx, nint args);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvSetPropertyString(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvSetProperty(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, MpvFormat format, nint data);

    /// <summary>返回 mpv 分配的字符串，须用 mpv_free 释放。</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate nint MpvGetPropertyString(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvGetProperty(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, MpvFormat format, nint data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MpvFree(nint data);

    /// <summary>
    /// The returned mpv_event pointer belongs to mpv and stays valid only until the next wait call
    /// on the same context.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate nint MpvWaitEvent(nint ctx, double timeout);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvObserveProperty(nint ctx, ulong replyUserdata, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, MpvFormat format);

    /// <summary>
    /// Native code keeps only a function pointer. The managed delegate must therefore stay
    /// referenced while registered, or the GC may collect it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MpvWakeupCallback(nint d);

    /// <summary>cb 为 null 时注销回调。</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MpvSetWakeupCallback(nint ctx, MpvWakeupCallback? cb, nint d);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate nint MpvErrorString(int error);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvRequestLogMessages(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string minLevel);

    /// <summary>mpv_format</summary>
    public enum MpvFormat
    {
        /// <summary>
        /// Values must equal the client.h numbers. Only the members this program uses are listed.
        /// </summary>
        Flag = 3,
        Int64 = 4,
        Double = 5,
    }

    /// <summary>mpv_event_id</summary>
    public enum MpvEventId
    {
        None = 0,
        Shutdown = 1,
        LogMessage = 2,
        EndFile = 7,
        FileLoaded = 8,
        PlaybackRestart = 21,
        PropertyChange = 22,
    }

    /// <summary>mpv_end_file_reason</summary>
    public enum MpvEndFileReason
    {
        Eof = 0,
        Error = 4,
    }

    /// <summary>mpv_event</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEvent
    {
        /// <summary>
        /// Sequential layout reproduces the C layout. On 64-bit this is 4 + 4 + 8 + 8 = 24 bytes.
        /// </summary>
        public MpvEventId event_id;
        public int error;
        public ulong reply_userdata;
        public nint data;
    }

    /// <summary>mpv_event_property</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEventProperty
    {
        public nint name;
        /// <summary>
        /// On 64-bit, sequential layout puts the same 4 padding bytes after format as C does, so
        /// data is read at offset 16.
        /// </summary>
        public MpvFormat format;
        public nint data;
    }

    /// <summary>mpv_event_end_file（只读取前两个字段）</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEventEndFile
    {
        /// <summary>
        /// This struct is only read from a pointer owned by mpv, so the later fields do not need to
        /// be declared.
        /// </summary>
        public MpvEndFileReason reason;
        public int error;
    }

    /// <summary>mpv_event_log_message</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEventLogMessage
    {
        public nint prefix;
        public nint level;
        public nint text;
        public int log_level;
    }
}
