/*
 * Polls a TimeLimit on a background thread and raises TimeExpired once elapsed time passes the
 * allowance, or when the limit cannot be locked within a minute. The thread idles until the limit
 * has started and polls each second for small allowances, else each minute. Domain unload and
 * process exit handlers read the elapsed time once more. Stop sets a flag that the loop checks
 * between polls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.SharePoint;

namespace DeployLX.Licensing.Limits
{
	internal sealed class TimeLimitMonitor
	{
		/// <summary>
		/// Handlers are combined and removed with a compare-exchange retry loop, so concurrent
		/// subscribers need no lock.
		/// </summary>
		public event EventHandler TimeExpired
		{
			add
			{
				EventHandler handler = this._timeExpiredHandler;
				EventHandler handler2;
				do
				{
					handler2 = handler;
					EventHandler value2 = (EventHandler)Delegate.Combine(handler2, value);
					handler = Interlocked.CompareExchange<EventHandler>(ref this._timeExpiredHandler, value2, handler2);
				}
				while (handler != handler2);
			}
			remove
			{
				EventHandler handler = this._timeExpiredHandler;
				EventHandler handler2;
				do
				{
					handler2 = handler;
					EventHandler value2 = (EventHandler)Delegate.Remove(handler2, value);
					handler = Interlocked.CompareExchange<EventHandler>(ref this._timeExpiredHandler, value2, handler2);
				}
				while (handler != handler2);
			}
		}

		private void RaiseTimeExpired(EventArgs e)
		{
			if (this._timeExpiredHandler != null)
				this._timeExpiredHandler(this, e);
		}

		private Thread _monitorThread;
		private bool _stopMonitor;
		private EventHandler _timeExpiredHandler;

		private TimeLimit _limit;

		/// <summary>
		/// The thread starts before the handlers are attached and is a background thread, so it
		/// does not keep the process alive.
		/// </summary>
		internal TimeLimitMonitor(TimeLimit limit)
		{
			_limit = limit;

			_monitorThread = new Thread(new ThreadStart(MonitorFunc));
			_monitorThread.IsBackground = true;
			_monitorThread.Start();

			AppDomain.CurrentDomain.DomainUnload += new EventHandler(AppDomain_DomainUnload);
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(AppDomain_ProcessExit);
		}

		private void AppDomain_ProcessExit(object sender, EventArgs e)
		{
			if (!_limit.IsReadOnly && _limit.HasStarted)
				_limit.GetElapsedSeconds();
		}

		private void AppDomain_DomainUnload(object sender, EventArgs e)
		{
			if (!_limit.IsReadOnly)
				_limit.GetElapsedSeconds();
		}

		public TimeLimit Limit
		{ get { return _limit; } }

		/// <summary>
		/// For Lifetime, RemainingSeconds is already time to expiry; other terms subtract elapsed
		/// from the allowance and floor the result at 0.
		/// </summary>
		public TimeSpan RemainingTime
		{
			get
			{
				if (_limit.LimitType == LicenseTerm.Lifetime)
					return TimeSpan.FromSeconds(_limit.RemainingSeconds);
				return TimeSpan.FromSeconds(Math.Max(0, _limit.RemainingSeconds - _limit.GetElapsedSeconds()));
			}
		}

		public TimeSpan TotalTime
		{ get { return TimeSpan.FromSeconds(_limit.RemainingSeconds); } }

		public TimeSpan ElapsedTime
		{ get { return TimeSpan.FromSeconds(_limit.GetElapsedSeconds()); } }

		/// <summary>
		/// A lock timeout raises TimeExpired but keeps looping. Only an expiry found under the lock
		/// ends the thread. Allowances under 600 poll every second, others every 60 seconds.
		/// </summary>
		private void MonitorFunc()
		{
			while (!_stopMonitor)
			{
				while (!_stopMonitor && !_limit.HasStarted)
					Thread.Sleep(1000);

				// Wait up to 1 minute to be able to grab the lock.
				if (!Monitor.TryEnter(_limit, 60 * 1000))
					RaiseTimeExpired(EventArgs.Empty);
				else
				{
					try
					{
						int timeSpent = _limit.GetElapsedSeconds();
						if (timeSpent > _limit.RemainingSeconds)
						{
							RaiseTimeExpired(EventArgs.Empty);
							break;
						}
					}
					finally
					{
						Monitor.Exit(_limit);
					}

					if (_limit.Amount < (60 * 10))
						Thread.Sleep(1000);
					else
						Thread.Sleep(60 * 1000);
				}
			}
		}

		/// <summary>
		/// The flag is set only when ArgumentGuard.GoodTiming() returns true; otherwise the thread
		/// keeps polling.
		/// </summary>
		internal void Stop()
		{
			if (ArgumentGuard.GoodTiming())
				_stopMonitor = true;
		}

		internal void SetLimit(TimeLimit timeLimit)
		{
			_limit = timeLimit;
		}
	}
}
