using System;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// One step of a validation that may run in the background.
	/// </summary>
	internal delegate ValidationResult ValidationStep(SecureLicenseContext context, bool disposeContext, object[] parameters);

	/// <summary>
	/// The registration call that a RegisterAsyncResult runs.
	/// </summary>
	internal delegate ValidationResult RegisterCallback(SecureLicenseContext context, bool client, object[] args);

	internal delegate void HelpRequestedHandler(object sender, LimitEventArgs e);

	internal delegate void ValidationEventHandler(object sender, ValidationEventArgs e);
}
