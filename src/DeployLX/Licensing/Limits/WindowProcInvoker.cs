/*
 * Runs a native code stub, chosen by process bitness, over a data buffer by marking the stub's
 * byte array executable and calling it as a window procedure through CallWindowProcW. It returns
 * true when the stub returns nonzero.
 */
using System;
using System.Runtime.InteropServices;

namespace DeployLX.Licensing.Limits
{
	[System.Security.SuppressUnmanagedCodeSecurity()]
	sealed class WindowProcInvoker
	{
		[DllImport("user32", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true, EntryPoint = "CallWindowProcW")]
		private static extern IntPtr CallWindowProc(
			[In()] byte[] code,
			IntPtr hWnd,
			int message,
			[In(), Out()] byte[] data,
			IntPtr length
		);

		private WindowProcInvoker()
		{
		}

		private static void MakeExecutable(byte[] code)
		{
			int oldProtect;
			// 0x40 is PAGE_EXECUTE_READWRITE; a failed call is turned into an exception from the
			// last Win32 error.
			bool func = LicenseSecurity.VirtualProtect(code, new IntPtr(code.Length), 0x40, out oldProtect);
			if (!func)
			{
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			}
		}

		public static bool InvokeBytes(byte[] data)
		{
			byte[] stub = (LicenseSecurity.Is64Bit ? NativeStubX64.Code : NativeStubX86.Code);
			MakeExecutable(stub);
			return (CallWindowProc(stub, System.IntPtr.Zero, 0, data, new System.IntPtr(data.Length)) != System.IntPtr.Zero);
		}
	}
}
