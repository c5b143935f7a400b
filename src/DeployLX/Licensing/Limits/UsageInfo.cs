using System;

namespace DeployLX.Licensing.Limits {
	/// <summary>
	/// The usage of a <see cref="UseLimit"/>, read from the license it belongs to.
	/// </summary>
	internal sealed class UsageInfo {
		private readonly UseLimit _limit;

		public UsageInfo(UseLimit limit) {
			_limit = limit;
		}

		/// <summary>
		/// Gets the time remaining in the evaluation: the remaining time of the license's first
		/// time limit, or zero when the license has none.
		/// </summary>
		public TimeSpan EvaluationExpires {
			get {
				if (_limit == null || _limit.License == null) return TimeSpan.Zero;
				TimeLimitMonitor monitor = _limit.License.GetTimeInfo();
				if (monitor == null) return TimeSpan.Zero;
				return monitor.RemainingTime;
			}
		}
	}
}
