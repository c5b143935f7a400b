using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// The images SecureLicenseContext reads key material from. They are blank placeholders: a
	/// blank PNG whose pixels are all zero, so no key is read from them and nothing verifies. The
	/// picture is large enough for the file offsets and pixels the reader takes.
	/// </summary>
	internal static class EmbeddedImages
	{
		internal static readonly byte[] image01Data = CreateBlankPng();

		internal static readonly byte[] image12Data = CreateBlankPng();

		private static byte[] CreateBlankPng()
		{
			using (Bitmap bitmap = new Bitmap(256, 256, PixelFormat.Format32bppArgb))
			{
				using (MemoryStream stream = new MemoryStream())
				{
					bitmap.Save(stream, ImageFormat.Png);
					return stream.ToArray();
				}
			}
		}
	}
}
