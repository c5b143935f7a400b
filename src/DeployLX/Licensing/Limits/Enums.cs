using System;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// How serious a validation record is. The values rise with the severity, because a Derived
	/// record reports the highest severity of its sub records by enum order.
	/// </summary>
	internal enum ErrorSeverity
	{
		NotSet = 0,
		Low,
		Normal,
		High,
		Exception,
		Invalid,
		Critical,
		/// <summary>Takes the highest severity of the sub records.</summary>
		Derived
	}

	/// <summary>
	/// Outcome of validating a limit or a license. Invalid is the zero value, so an unset result
	/// never reads as Valid.
	/// </summary>
	internal enum ValidationResult
	{
		Invalid = 0,
		Valid,
		Retry,
		Canceled
	}

	/// <summary>
	/// What a look at a limit predicts, without validating it. The values are ordered from the
	/// worst to the best outcome: LimitCollection keeps the lowest of its limits, where Unknown
	/// ends the scan, and OrLimit keeps the highest, where Valid ends it.
	/// </summary>
	internal enum PeekResult
	{
		Unknown = 0,
		Invalid,
		Denied,
		NoLimit,
		InProgress,
		Registration,
		Retry,
		Grant,
		Nothing,
		None,
		Valid
	}

	/// <summary>
	/// What a license or limit is written to XML for.
	/// </summary>
	internal enum LicenseXml
	{
		/// <summary>Plain XML with the runtime state, not for signing.</summary>
		None = 0,
		/// <summary>The form a signature is computed over.</summary>
		Signature,
		/// <summary>A full signing, with every part produced.</summary>
		Full,
		/// <summary>The source form, with signature, key name and editor data.</summary>
		Source,
		/// <summary>Resources are written inline from their files.</summary>
		Embedded
	}

	/// <summary>
	/// Algorithm of a serial, extension or activation code. The value is the index, in the code's
	/// character set, of the first character of a code made with it.
	/// </summary>
	internal enum CodeAlgorithm
	{
		NotSet = 0,
		Simple,
		Basic,
		Advanced,
		SerialNumber,
		ActivationCode
	}

	internal enum DeactivationPhase
	{
		none = 0,
		CheckPermission,
		Commit
	}

	internal enum FormDisplayMode
	{
		/// <summary>The default display mode.</summary>
		Default = 0
	}

	/// <summary>
	/// Who must run the first validation of a license.
	/// </summary>
	internal enum LicenseAdminMode
	{
		Optional = 0,
		Required
	}

	internal enum LicenseFileKind
	{
		/// <summary>The default kind: a file returned for a license takes that license's location.</summary>
		Default = 0
	}

	/// <summary>
	/// Flags enabled by a serial number; the names come from the serial number's FlagNames.
	/// </summary>
	[Flags]
	internal enum LicenseFlag
	{
	}

	/// <summary>
	/// Where a page message is placed; the zero value registers it as a script block.
	/// </summary>
	internal enum MessageStyle
	{
		/// <summary>Registered as a startup script.</summary>
		StartupScript = 1,
		/// <summary>Inserted after the host control.</summary>
		AfterHostControl = 2
	}

	internal enum SecureStorageRequirement
	{
		Required = 0
	}

	/// <summary>
	/// The kinds of process a ServiceLimit tells apart; a limit allows any combination.
	/// </summary>
	[Flags]
	internal enum ServiceTypes
	{
		NotSet = 0,
		NotService = 1,
		NTService = 2,
		WebServer = 4,
		XmlWebService = 8,
		Custom = 16
	}

	/// <summary>
	/// Result of checking a license signature; the zero value means not verified.
	/// </summary>
	internal enum SignatureStatus
	{
		/// <summary>The signature does not end with the expected suffix.</summary>
		Tampered = 1,
		/// <summary>The signature verifies.</summary>
		Valid = 2,
		User = 3
	}

	/// <summary>
	/// No and Yes are 0 and 1, as TriBool converts them from bool and int.
	/// </summary>
	internal enum TriBoolValue
	{
		No = 0,
		Yes = 1,
		Default = 2
	}
}
