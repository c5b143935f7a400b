namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Integer convolution kernel built by ImageEffects.GetGaussianKernel and read by ApplyKernelBlur.
	/// Values are indexed [x, y]; a separable kernel is applied once as given and once transposed.
	/// </summary>
	internal sealed class GaussianKernel
	{
		public GaussianKernel(int[,] values, int divisor, int offset, bool isSeparable)
		{
			Values = values;
			Divisor = divisor;
			Offset = offset;
			IsSeparable = isSeparable;
		}

		public int[,] Values { get; }

		public int Divisor { get; }

		public int Offset { get; }

		public bool IsSeparable { get; }

		public int Width
		{
			get
			{
				return Values.GetLength(0);
			}
		}

		public int Height
		{
			get
			{
				return Values.GetLength(1);
			}
		}
	}
}
