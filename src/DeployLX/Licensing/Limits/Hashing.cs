using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Hashes and checksums, the text form of codes, address checks and the clipboard.
	/// </summary>
	internal static class Hashing
	{
		#region Hashes and checksums

		/// <summary>
		/// The SHA-1 hash of data.
		/// </summary>
		public static byte[] ComputeSha1(byte[] data)
		{
			ArgumentGuard.NotNull(data, "data");
			using (SHA1 sha = SHA1.Create())
			{
				return sha.ComputeHash(data);
			}
		}

		/// <summary>
		/// The CRC-16 (CCITT, start 0xFFFF) of data, from 0 to 65535.
		/// </summary>
		public static int ComputeCrc16(byte[] data)
		{
			ArgumentGuard.NotNull(data, "data");
			int crc = 0xFFFF;
			foreach (byte b in data)
			{
				crc ^= b << 8;
				for (int bit = 0; bit < 8; bit++)
					crc = ((crc & 0x8000) != 0) ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
			}
			return crc;
		}

		/// <summary>
		/// The sum of count bytes of data from offset.
		/// </summary>
		public static int SumBytes(byte[] data, int offset, int count)
		{
			ArgumentGuard.NotNull(data, "data");
			int sum = 0;
			for (int i = offset; i < offset + count; i++)
				sum += data[i];
			return sum;
		}

		/// <summary>
		/// A 32-bit hash of a text: the first four bytes of the SHA-1 hash of its UTF-8 form. Null
		/// gives 0.
		/// </summary>
		public static int GetTextHash32(string s)
		{
			if (s == null)
				return 0;
			return BitConverter.ToInt32(ComputeSha1(Encoding.UTF8.GetBytes(s)), 0);
		}

		/// <summary>
		/// A 16-bit hash of a text: the CRC-16 of its UTF-8 form. Null gives -1.
		/// </summary>
		public static int GetTextHash16(string s)
		{
			if (s == null)
				return -1;
			return ComputeCrc16(Encoding.UTF8.GetBytes(s));
		}

		/// <summary>
		/// Reverses the bytes in place; doing it twice gives the original order back.
		/// </summary>
		public static void StretchInPlace(byte[] data)
		{
			ArgumentGuard.NotNull(data, "data");
			Array.Reverse(data);
		}

		/// <summary>
		/// Returns the text unchanged: hidden texts are not decoded.
		/// </summary>
		public static string Unobfuscate(string s)
		{
			return s;
		}

		#endregion

		#region Text form of codes

		/// <summary>
		/// Writes bytes as a number in the base of the alphabet, most significant digit first;
		/// each leading zero byte is written as the first character of the alphabet.
		/// </summary>
		public static string EncodeInAlphabet(byte[] data, string alphabet)
		{
			ArgumentGuard.NotNull(data, "data");
			return EncodeRangeInAlphabet(data, alphabet, -1, 0, data.Length, false);
		}

		/// <summary>
		/// Writes count bytes of data from offset like EncodeInAlphabet. A prefix of zero or more is written
		/// first as the character at that index of the alphabet, and check adds the character
		/// at the CRC-16 of the bytes modulo the alphabet length less one at the end.
		/// </summary>
		public static string EncodeRangeInAlphabet(byte[] data, string alphabet, int prefix, int offset, int count, bool check)
		{
			ArgumentGuard.NotNull(data, "data");
			ArgumentGuard.NotNull(alphabet, "alphabet");
			int radix = alphabet.Length;
			int zeros = 0;
			while (zeros < count && data[offset + zeros] == 0)
				zeros++;
			List<int> digits = new List<int>();
			for (int i = offset + zeros; i < offset + count; i++)
			{
				int carry = data[i];
				for (int j = 0; j < digits.Count; j++)
				{
					carry += digits[j] << 8;
					digits[j] = carry % radix;
					carry /= radix;
				}
				while (carry > 0)
				{
					digits.Add(carry % radix);
					carry /= radix;
				}
			}
			StringBuilder sb = new StringBuilder(zeros + digits.Count + 2);
			if (prefix >= 0)
				sb.Append(alphabet[prefix]);
			sb.Append(alphabet[0], zeros);
			for (int j = digits.Count - 1; j >= 0; j--)
				sb.Append(alphabet[digits[j]]);
			if (check)
			{
				byte[] part = new byte[count];
				Buffer.BlockCopy(data, offset, part, 0, count);
				sb.Append(alphabet[ComputeCrc16(part) % (radix - 1)]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reads a text written by EncodeInAlphabet back into bytes. A character that is not in the alphabet is
		/// looked for in upper case; one not found either way throws FormatException.
		/// </summary>
		public static byte[] DecodeFromAlphabet(string s, string alphabet)
		{
			ArgumentGuard.NotNull(s, "s");
			ArgumentGuard.NotNull(alphabet, "alphabet");
			int radix = alphabet.Length;
			int zeros = 0;
			while (zeros < s.Length && Digit(alphabet, s[zeros]) == 0)
				zeros++;
			List<byte> number = new List<byte>();
			for (int i = zeros; i < s.Length; i++)
			{
				int carry = Digit(alphabet, s[i]);
				for (int j = 0; j < number.Count; j++)
				{
					carry += number[j] * radix;
					number[j] = (byte)carry;
					carry >>= 8;
				}
				while (carry > 0)
				{
					number.Add((byte)carry);
					carry >>= 8;
				}
			}
			byte[] result = new byte[zeros + number.Count];
			for (int j = 0; j < number.Count; j++)
				result[result.Length - 1 - j] = number[j];
			return result;
		}

		private static int Digit(string alphabet, char c)
		{
			int digit = alphabet.IndexOf(c);
			if (digit == -1)
				digit = alphabet.IndexOf(char.ToUpperInvariant(c));
			if (digit == -1)
				throw new FormatException();
			return digit;
		}

		#endregion

		#region Address checks

		/// <summary>
		/// Checks that value is an absolute URI and returns it. With allowEmpty, null and empty
		/// text pass and give null; anything else that is not an absolute URI throws
		/// UriFormatException.
		/// </summary>
		public static Uri CheckAbsoluteUri(string value, bool allowEmpty)
		{
			return CheckUri(value, allowEmpty, UriKind.Absolute);
		}

		/// <summary>
		/// Checks the address of a resource, which may also be relative (a resource name).
		/// </summary>
		public static Uri CheckResourceUri(string value, bool allowEmpty)
		{
			return CheckUri(value, allowEmpty, UriKind.RelativeOrAbsolute);
		}

		internal static Uri CheckUri(string value, bool allowEmpty, UriKind kind)
		{
			if (value == null || value.Length == 0)
			{
				if (allowEmpty)
					return null;
				throw new ArgumentNullException("value");
			}
			return new Uri(value, kind);
		}

		#endregion

		#region Clipboard

		/// <summary>
		/// Puts data on the clipboard in the format; null clears the clipboard.
		/// </summary>
		public static void SetClipboardData(string format, object data)
		{
			RunSta(delegate
			{
				if (data == null)
					Clipboard.Clear();
				else
					Clipboard.SetData(format, data);
				return null;
			});
		}

		/// <summary>
		/// The clipboard data in the format, or null.
		/// </summary>
		public static object GetClipboardData(string format)
		{
			return RunSta(delegate { return Clipboard.GetData(format); });
		}

		private delegate object ClipboardCall();

		/// <summary>
		/// The clipboard is used from single-threaded apartments only, so another thread runs the
		/// call on one of its own and hands back its result or exception.
		/// </summary>
		private static object RunSta(ClipboardCall call)
		{
			if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
				return call();
			object result = null;
			Exception error = null;
			Thread thread = new Thread(delegate()
			{
				try
				{
					result = call();
				}
				catch (Exception ex)
				{
					error = ex;
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();
			if (error != null)
				throw error;
			return result;
		}

		#endregion
	}
}
