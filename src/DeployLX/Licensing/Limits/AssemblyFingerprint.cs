using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Identifies assemblies and finds types by name.
	/// </summary>
	internal static class AssemblyFingerprint
	{
		/// <summary>
		/// The fingerprint of an assembly: the SHA-1 hash of its full name (name, version,
		/// culture and public key token) as hexadecimal text.
		/// </summary>
		public static object GetKey(Assembly asm)
		{
			ArgumentGuard.NotNull(asm, "asm");
			byte[] hash;
			using (SHA1 sha = SHA1.Create())
			{
				hash = sha.ComputeHash(Encoding.UTF8.GetBytes(asm.FullName));
			}
			StringBuilder sb = new StringBuilder(hash.Length * 2);
			foreach (byte b in hash)
				sb.Append(b.ToString("X2"));
			return sb.ToString();
		}

		/// <summary>
		/// The fingerprint of an assembly as text; license cache keys start with it.
		/// </summary>
		public static string GetFingerprint(Assembly asm)
		{
			return GetKey(asm).ToString();
		}

		/// <summary>
		/// Finds a type by its name, ignoring case. An assembly-qualified name loads the assembly
		/// it names; a plain name is looked for in the loaded assemblies.
		/// </summary>
		public static Type GetTypeByName(string name, bool throwOnError)
		{
			ArgumentGuard.NotNull(name, "name");
			Type type = Type.GetType(name, false, true);
			if (type == null)
			{
				int comma = name.IndexOf(',');
				string typeName = (comma == -1 ? name : name.Substring(0, comma)).Trim();
				if (comma != -1)
				{
					Assembly asm = null;
					try
					{
						asm = Assembly.Load(name.Substring(comma + 1).Trim());
					}
					catch (Exception)
					{
						if (throwOnError)
							throw;
					}
					if (asm != null)
						type = asm.GetType(typeName, false, true);
				}
				else
				{
					foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
					{
						type = asm.GetType(typeName, false, true);
						if (type != null)
							break;
					}
				}
			}
			if (type == null && throwOnError)
				throw new TypeLoadException(name);
			return type;
		}

		public static Type GetType(string name, bool throwOnError)
		{
			return GetTypeByName(name, throwOnError);
		}
	}
}
