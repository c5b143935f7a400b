using System;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// A limit whose ceiling can be extended by a code or by a license server.
	/// </summary>
	internal interface IExtendableLimit
	{
		SecureLicense License { get; }

		int ExtendableValue { get; set; }

		int MaximumValue { get; }

		int MinimumValue { get; }

		int ComputeCurrentValue();

		string ComputeCode(SecureLicenseContext context);

		CodeAlgorithm CodeAlgorithm { get; }

		bool IsExtended { get; }

		bool TryExtendWithCode(SecureLicenseContext context, string serialNumber, int cryptIndex);
	}
}
