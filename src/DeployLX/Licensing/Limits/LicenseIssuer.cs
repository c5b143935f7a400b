using System;

namespace DeployLX.Licensing.Limits {
	/// <summary>
	/// The issuer of a license, known by its subject name.
	/// </summary>
	[Serializable()]
	internal sealed class LicenseIssuer {
		private readonly string _subjectName;

		public LicenseIssuer(string subjectName) {
			_subjectName = subjectName;
		}

		/// <summary>
		/// Gets the subject name of the issuer.
		/// </summary>
		public string SubjectName {
			get {return _subjectName;}
		}
	}
}
