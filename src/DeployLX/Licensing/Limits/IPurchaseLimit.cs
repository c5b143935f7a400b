using System;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// A limit that offers a place to buy the product.
	/// </summary>
	internal interface IPurchaseLimit
	{
		string PurchaseUrl { get; }
	}
}
