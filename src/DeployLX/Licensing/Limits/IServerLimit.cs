using System;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// A limit that contacts license servers.
	/// </summary>
	internal interface IServerLimit
	{
		/// <summary>
		/// How many more times a failed server request is sent.
		/// </summary>
		int ServerRetries { get; }
	}
}
