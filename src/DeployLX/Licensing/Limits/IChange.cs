using System;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// A part of a license that reports its changes and can be locked against further changes.
	/// </summary>
	internal interface IChange
	{
		event LicenseEventHandler Changed;

		void MakeReadOnly();
	}
}
