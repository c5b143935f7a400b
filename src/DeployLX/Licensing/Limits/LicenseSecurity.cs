/*
 * Declares Win32 entry points from kernel32, shell32, gdi32 and user32 for the licensing code, and
 * reports the bitness of the process and of Windows. The class holds no state, and each extern
 * forwards straight to the named export. Where strings are passed, CharSet.Unicode together with
 * the W export names picks the UTF-16 versions. Calls that take a module, device context or GDI
 * object expect handles that the caller obtains and owns.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// The Win32 functions the licensing code calls, under the names its callers use.
	/// </summary>
	internal static class LicenseSecurity
	{
		/// <summary>
		/// True for a 64-bit process.
		/// </summary>
		public static bool Is64Bit
		{
			// IntPtr.Size is the pointer size of the running process: 8 bytes in a 64-bit process
			// and 4 in a 32-bit one, whatever the OS is.
			get { return IntPtr.Size == 8; }
		}

		/// <summary>
		/// True for a 32-bit process on a 64-bit Windows, where file system redirection applies.
		/// </summary>
		public static bool IsWow64
		{
			// A 32-bit process on 64-bit Windows gives true; a 64-bit process or a 32-bit OS gives
			// false.
			get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess; }
		}

		#region kernel32

		[DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
		public static extern IntPtr GetModuleHandle(string module);

		/// <summary>
		/// GetProcAddress has only an ANSI form, so ExactSpelling keeps the runtime from also
		/// looking for a suffixed name. A zero result means the export was not found.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
		public static extern IntPtr GetProcAddress(IntPtr module, string proc);

		/// <summary>
		/// The oldValue filled in here must be passed back to Wow64RevertWow64FsRedirection on the
		/// same thread, since redirection is switched off per thread.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "Wow64DisableWow64FsRedirection")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue);

		[DllImport("kernel32.dll", EntryPoint = "Wow64RevertWow64FsRedirection")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

		/// <summary>
		/// The drive is a root path such as "C:\"; the result is a DRIVE_ code, for example 3 for a
		/// fixed disk.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", CharSet = CharSet.Unicode)]
		public static extern int GetDriveType(string drive);

		[DllImport("kernel32.dll", EntryPoint = "VirtualProtect", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool VirtualProtect(byte[] code, IntPtr size, int protect, out int oldProtect);

		#endregion

		#region shell32

		/// <summary>
		/// path receives the folder, so its capacity must hold MAX_PATH (260) characters; the
		/// result is an HRESULT, 0 on success.
		/// </summary>
		[DllImport("shell32.dll", EntryPoint = "SHGetFolderPathW", CharSet = CharSet.Unicode)]
		public static extern int SHGetFolderPath(IntPtr hwnd, int folder, IntPtr token, int flags, StringBuilder path);

		#endregion

		#region gdi32

		[DllImport("gdi32.dll", EntryPoint = "CreatePatternBrush")]
		public static extern IntPtr CreatePatternBrush(IntPtr hbitmap);

		[DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool DeleteObject(IntPtr handle);

		[DllImport("gdi32.dll", EntryPoint = "SetTextColor")]
		public static extern int SetTextColor(IntPtr hdc, int color);

		/// <summary>
		/// GetTextExtentPoint32: size receives the SIZE (cx, cy) as 8 bytes.
		/// </summary>
		[DllImport("gdi32.dll", EntryPoint = "GetTextExtentPoint32W", CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetTextExtentPoint32(IntPtr hdc, string s, int length, [Out] byte[] size);

		[DllImport("gdi32.dll", EntryPoint = "TextOutW", CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool TextOut(IntPtr hdc, int x, int y, string s, int length);

		/// <summary>
		/// Returns the object that was selected before, which the caller selects back before
		/// deleting its own with DeleteObject.
		/// </summary>
		[DllImport("gdi32.dll", EntryPoint = "SelectObject")]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

		/// <summary>
		/// Mode 1 (TRANSPARENT) leaves the background under TextOut text untouched; 2 (OPAQUE)
		/// fills it.
		/// </summary>
		[DllImport("gdi32.dll", EntryPoint = "SetBkMode")]
		public static extern int SetBkMode(IntPtr hdc, int mode);

		#endregion

		#region user32

		[DllImport("user32.dll", EntryPoint = "MessageBeep")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool MessageBeep(int type);

		/// <summary>
		/// FillRect: rect holds the RECT (left, top, right, bottom) as 16 bytes.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "FillRect")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool FillRect(IntPtr hdc, byte[] rect, IntPtr brush);

		#endregion
	}
}
