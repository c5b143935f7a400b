using System;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Base of limits whose own check is <see cref="DelayValidate"/>. By default the check runs
	/// during validation like any other limit's. When the limit is delayed ("isDelayed"), the
	/// check is registered with the context when the licence is granted and runs on a background
	/// thread afterwards; a failure there is reported through the context.
	/// </summary>
	[Serializable]
	internal abstract class DelayedLimit : Limit
	{
		private bool _isDelayed;

		protected DelayedLimit()
		{
		}

		/// <summary>
		/// Gets whether the check runs in the background after the licence is granted. The server
		/// call is then made asynchronously so that the context can abort it.
		/// </summary>
		public bool IsDelayed
		{
			get { return _isDelayed; }
		}

		/// <summary>
		/// Performs the limit's own check.
		/// </summary>
		protected internal abstract ValidationResult DelayValidate(SecureLicenseContext context);

		/// <summary>
		/// A limit that is not delayed runs its check before the child limits.
		/// </summary>
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (!_isDelayed)
			{
				ValidationResult result = DelayValidate(context);
				if (result != ValidationResult.Valid)
					return result;
			}
			return base.Validate(context);
		}

		/// <summary>
		/// A delayed limit registers its check with the context once the child limits are
		/// granted; the context starts it after the licence is granted.
		/// </summary>
		public override ValidationResult Granted(SecureLicenseContext context)
		{
			ValidationResult result = base.Granted(context);
			if (result == ValidationResult.Valid && _isDelayed)
				context.RegisterDelayedLimit(this);
			return result;
		}

		/// <summary>
		/// Reads only attributes, so a derived limit can go on reading the same element.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			_isDelayed = reader.GetAttribute("isDelayed") == "true";
			return true;
		}

		/// <summary>
		/// Writes only attributes, before any a derived limit writes.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			if (_isDelayed)
				writer.WriteAttributeString("isDelayed", "true");
			return true;
		}
	}
}
