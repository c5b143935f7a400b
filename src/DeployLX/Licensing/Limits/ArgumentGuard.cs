using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Permissions;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Argument checks, and checks of what this process is allowed to do.
	/// </summary>
	internal static class ArgumentGuard
	{
		#region Null checks

		/// <summary>
		/// Throws ArgumentNullException naming the argument when value is null.
		/// </summary>
		public static void NotNull(object value, string name)
		{
			if (value == null)
				throw new ArgumentNullException(name);
		}

		#endregion

		#region Minimum checks

		/// <summary>
		/// Throws ArgumentOutOfRangeException naming the argument when value is below minimum.
		/// </summary>
		public static void AtLeast(int value, int minimum, string name)
		{
			if (value < minimum)
				throw new ArgumentOutOfRangeException(name, value, null);
		}

		#endregion

		#region Design mode

		/// <summary>
		/// True when the current license context is used at design time.
		/// </summary>
		public static bool IsDesignTime()
		{
			LicenseContext context = LicenseManager.CurrentContext;
			return context != null && context.UsageMode == LicenseUsageMode.Designtime;
		}

		public static bool IsNotDesignMode()
		{
			return !IsDesignTime();
		}

		#endregion

		#region Permissions

		/// <summary>
		/// True when the licensing code runs with full trust in this application domain.
		/// </summary>
		public static bool IsFullyTrusted()
		{
			return AppDomain.CurrentDomain.IsFullyTrusted;
		}

		/// <summary>
		/// True when a license context is registered with the LicenseManager, so codes can be
		/// checked against it.
		/// </summary>
		public static bool IsRegistered()
		{
			return LicenseManager.CurrentContext != null;
		}

		/// <summary>
		/// True when the process is not shutting down, so a stop request still reaches a running
		/// monitor; during shutdown its background thread ends with the process.
		/// </summary>
		public static bool GoodTiming()
		{
			return !Environment.HasShutdownStarted && !AppDomain.CurrentDomain.IsFinalizingForUnload();
		}

		/// <summary>
		/// True when the code may read the non-public members of the type.
		/// </summary>
		public static bool HasReadPermission(Type type)
		{
			NotNull(type, "type");
			return IsGranted(new ReflectionPermission(ReflectionPermissionFlag.MemberAccess));
		}

		/// <summary>
		/// True when the code may write files.
		/// </summary>
		public static bool CanWritePermission()
		{
			return IsGranted(new FileIOPermission(PermissionState.Unrestricted));
		}

		/// <summary>
		/// True when the code may use isolated storage.
		/// </summary>
		public static bool CanUseStorage()
		{
			return IsGranted(new IsolatedStorageFilePermission(PermissionState.Unrestricted));
		}

		/// <summary>
		/// Throws SecurityException unless the assembly runs with full trust.
		/// </summary>
		public static void DemandAssembly(Assembly asm)
		{
			NotNull(asm, "asm");
			if (!asm.IsFullyTrusted)
				throw new SecurityException();
		}

		private static bool IsGranted(IPermission permission)
		{
			try
			{
				permission.Demand();
				return true;
			}
			catch (SecurityException)
			{
				return false;
			}
		}

		#endregion
	}
}
