/*
 * Enforces a license time allowance: it finds when use started, measures elapsed seconds against
 * the allowed amount, and answers the licensing framework's validate, grant and peek calls. For
 * limits owned by a trial or activation limit, the start moment is read from encrypted
 * PersistedStorage properties on the local SharePoint farm or feature limits, and the trial start
 * is written on first use. GetCurrentTime supplies "now", applying any test-date offset and
 * checking whether the clock sits behind the latest write times of certain locked files.
 * GetElapsedSeconds throws until a start is known, so IsWithinLimit must set _started first. A
 * TimeLimitMonitor kept in the license session store polls the same instance on a background
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Threading;
using System.IO;
using System.Net.Sockets;
using System.Xml;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing;
using Microsoft.SharePoint;
using Prirador.Licensing.Helpers;

namespace DeployLX.Licensing.Limits
{
	[Serializable()]
	internal class TimeLimit : ExtendableLimit
	{
		/// <summary>
		/// Stops the shared monitor's polling before the base class releases its resources; the
		/// finally block makes sure base disposal runs even if the elapsed-time read throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					if (License != null && _lastChecked != DateTime.MinValue)
						GetElapsedSeconds();
					if (_monitor != null)
					{
						_monitor.Stop();
						_monitor = null;
					}
				}
			}
			finally
			{ base.Dispose(disposing); }
		}

		[NonSerialized()]
		private TimeLimitMonitor _monitor;
		/// <summary>
		/// Cached key built once by CalculateTimeKey from the numeric LimitType.
		/// </summary>
		private string _timeKey;
		private int _tryCount;

		/// <summary>
		/// DateTime.MinValue means not started; HasStarted and GetElapsedSeconds both rely on this
		/// sentinel.
		/// </summary>
		private DateTime _started = DateTime.MinValue;
		/// <summary>
		/// Added to UtcNow in GetCurrentTime; Validate sets it when the config carries a test date,
		/// so elapsed time follows the test clock.
		/// </summary>
		internal TimeSpan _offset = TimeSpan.Zero;
		private string trialName = string.Empty;
		private string unlockName = string.Empty;
		private DateTime _lastChecked = DateTime.MinValue;

		/// <summary>
		/// The trial and unlock property names are taken from the current feature only when feature
		/// limits are loaded; otherwise both stay empty.
		/// </summary>
		public TimeLimit()
		{
			if (LicenseSettings2.currentFeatureLimits != null)
			{
				trialName = LicenseSettings2.GetPropertyFromFeature("Trial");
				unlockName = LicenseSettings2.GetPropertyFromFeature("Unlock");
			}
		}

		public bool HasStarted
		{ get { return _started != DateTime.MinValue; } }

		#region Properties

		public override string Description
		{ get { return LicenseLog.GetMessage("M_TimeLimitDescription"); } }

		public override string Name
		{ get { return "Time"; } }

		private LicenseTerm _timeLimitType = LicenseTerm.Yearly;

		public LicenseTerm LimitType
		{
			get { return _timeLimitType; }
			set
			{
				EnsureWritable();
				if (_timeLimitType != value)
				{
					_timeLimitType = value;
					RaisePropertyChanged("TimeLimitType");
				}
			}
		}

		/// <summary>
		/// The allowance, stored as the extendable value so auto-extension can raise it. Negative
		/// values throw; Days and ExpiresOn both write through this setter.
		/// </summary>
		public int Amount
		{
			get { return ((IExtendableLimit)this).ExtendableValue; }
			set
			{
				EnsureWritable();

				if (value < 0)
					throw new ArgumentOutOfRangeException("Time",
						 value, LicenseLog.GetMessage("E_PropertyAtLeast", "Time", 0));

				if (((IExtendableLimit)this).ExtendableValue != value)
				{
					((IExtendableLimit)this).ExtendableValue = value;
					RaisePropertyChanged("Time");
				}
			}
		}

		/// <summary>
		/// For non-Lifetime terms this returns the whole allowance (Amount), not what is left;
		/// callers subtract GetElapsedSeconds themselves. For Lifetime it is the seconds from now
		/// until AbsoluteBase plus Amount hours, floored at 0, and Amount 0 means nothing remains.
		/// </summary>
		public int RemainingSeconds
		{
			get
			{
				int remaining = ((IExtendableLimit)this).ExtendableValue;

				if (_timeLimitType == LicenseTerm.Lifetime)
				{
					if (Amount == 0)
						remaining = 0;
					else
					{
						DateTime limit = AbsoluteBase.AddHours(Amount);
						DateTime curTime = (DateTime)GetCurrentTime();
						TimeSpan diff = limit - curTime;
						remaining = (int)diff.TotalSeconds;
						if (remaining < 0)
							remaining = 0;
					}
				}

				return remaining;
			}
		}

		public int Days
		{
			get
			{
				if (_timeLimitType == LicenseTerm.Lifetime)
					return (int)Math.Floor(Amount / 1440.0d);
				else
					return (int)Math.Floor(Amount / 86400.0d);
			}
			// Stores whole days as seconds, e.g. 2 days gives Amount 172800.
			set
			{
				Amount = value * 86400;
			}
		}

		public static readonly DateTime AbsoluteBase = LicenseChecker.ToDateTime("");

		public DateTime ExpiresOn
		{
			get
			{
				if (LimitType != LicenseTerm.Lifetime)
					throw new SecureLicenseException("E_TimeNotAbsolute");

				return AbsoluteBase.AddHours(Amount);
			}
			// Switches the term to Lifetime and stores whole hours since AbsoluteBase, truncating
			// any part hour; a date before AbsoluteBase gives a negative Amount, which the Amount
			// setter rejects.
			set
			{
				_timeLimitType = LicenseTerm.Lifetime;
				Amount = (int)((value.ToUniversalTime() - AbsoluteBase).TotalHours);
			}
		}

		public override string SummaryText
		{
			get
			{
				string str;
				if (LimitType == LicenseTerm.Lifetime)
					str = this.ExpiresOn.ToString("MMMM d, yyyy");
				else
					str = LicenseChecker.FormatTimeLimit(Amount, Amount, true);
				return string.Format("{0}, {1}", str, LimitType);
			}
		}

		/// <summary>
		/// Reuses a monitor already in the session store under LimitId + ".Monitor" and rebinds it
		/// to this instance; only when none exists is a new one created, which starts its thread at
		/// once, and then stored.
		/// </summary>
		public TimeLimitMonitor GetMonitor()
		{
			if (_monitor == null)
			{
				_monitor = License.SessionStore[LimitId + ".Monitor"] as TimeLimitMonitor;
				if (_monitor == null)
				{
					_monitor = new TimeLimitMonitor(this);
					License.SessionStore[LimitId + ".Monitor"] = _monitor;
				}
				else
					_monitor.SetLimit(this);
			}
			return _monitor;
		}
		#endregion

		/// <summary>
		/// The timeLimitType attribute is required, and the read fails without it. Server children
		/// must have an address, which is URL-decoded into Servers; Limit children go to
		/// ReadChildLimit, which moves the reader itself (hence continue); anything else is
		/// skipped. The first non-start node ends the element and is consumed.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			if (!base.ReadFromXml(reader)) return false;

			string value = reader.GetAttribute("timeLimitType");
			if (value == null) return false;
			_timeLimitType = (LicenseTerm)LicenseChecker.ParseInt32(value);

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Server":
							value = reader.GetAttribute("address");
							if (value == null) return false;
							break;
						case "Limit":
							if (!ReadChildLimit(reader)) return false; continue;
						default:
							reader.Skip(); continue;
					}

					Servers.AddUri(LicenseChecker.URLDecode(value));
					reader.Read();
				}
				else
				{
					reader.Read();
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Writes the term as its integer value, which ReadFromXml parses back, plus one
		/// URL-encoded Server element per address.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			if (!base.WriteToXml(writer, signing)) return false;

			writer.WriteAttributeString("timeLimitType", ((int)_timeLimitType).ToString());

			foreach (string address in (IEnumerable)Servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", LicenseChecker.URLEncode(address));
				writer.WriteEndElement();
			}

			return true;
		}

		/// <summary>
		/// Records in the session store whether an enterprise license or a TimeServerLimit backs
		/// this limit. If time has run out it tries auto-extension: Retry is passed back without
		/// the expiry message, and any other non-Valid result raises it. After a successful
		/// extension the limit is checked again, because the extension may still not cover the
		/// elapsed time.
		/// </summary>
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			License.SessionStore[QualifiedLimitId + ".DCC"] = context.LicenseValidator.EnterpriseLicense || License.Limits.GetLimitByType(typeof(TimeServerLimit)) != null;
			if (context.LicenseConfig.TestDate != DateTime.MinValue)
				_offset = context.TestDate - DateTime.UtcNow;
			if (IsWithinLimit(context, false))
				return base.Validate(context);

			ValidationResult result = TryAutoExtend(context);
			if (result != ValidationResult.Valid)
			{
				if (result != ValidationResult.Retry)
					context.RaiseMessage("E_TimeExpired", this);
				return result;
			}
			if (!IsWithinLimit(context, false))
				return context.RaiseMessage("E_TimeExpired", this);

			return base.Validate(context);
		}

		public override ValidationResult Granted(SecureLicenseContext context)
		{
			if (!IsWithinLimit(context, true))
				return ValidationResult.Invalid;

			return base.Granted(context);
		}

		/// <summary>
		/// Caches the key once, e.g. a type value of 2 gives "RunningTime-2".
		/// </summary>
		private void CalculateTimeKey()
		{
			if (_timeKey == null)
				_timeKey = "RunningTime-" + (int)_timeLimitType;
		}

		/// <summary>
		/// Developer mode always passes. Depending on the owner limit's type name, _started is
		/// loaded from an encrypted tick count, or for a trial whose start is not stored yet
		/// (outside SharePoint admin) set to now and saved. The limit holds while elapsed seconds
		/// are at most RemainingSeconds, e.g. 3000 elapsed against an Amount of 3600 passes. A
		/// failure is also reported together with the start date.
		/// </summary>
		protected bool IsWithinLimit(SecureLicenseContext c, bool isGranted)
		{
			if (c.IsDeveloperMode)
				return true;

			if (Group.Owner.GetType().Name.Equals("TrialLimit"))
			{
				if (PersistedStorage
					   .HasProperty(SPFarm.Local, trialName))
				{
					var storedStarted =
						PersistedStorage.GetProperty(SPFarm.Local, trialName);
					var decodedStarted = PersistedStorage.Decrypt(storedStarted);
					// Stored ticks carry no DateTimeKind, so ToUniversalTime treats them as local
					// time.
					_started = new DateTime(long.Parse(decodedStarted)).ToUniversalTime();
				}
				else if (!LicenseSettings2.IsSPAdminRunning())
				{
					_started = DateTime.Now;
					var unencodedTicks = PersistedStorage.Encrypt(_started.Ticks.ToString());
					PersistedStorage.SetProperty(SPFarm.Local, trialName, unencodedTicks);
				}
			}
			else if (Group.Owner.GetType().Name.Equals("ActivationLimit"))
			{
				// Within SharePoint admin the unlock time is read from the feature limits;
				// otherwise it comes from the farm property named by unlockName.
				if (LicenseSettings2.IsSPAdminRunning())
				{
					if (PersistedStorage
					   .HasProperty(LicenseSettings2.currentFeatureLimits, "PriradorSoftwareEnterpriseLicenseUnlockTime"))
					{
						var storedStarted =
						 PersistedStorage.GetProperty(LicenseSettings2.currentFeatureLimits, "PriradorSoftwareEnterpriseLicenseUnlockTime");
						var decodedStarted = PersistedStorage.Decrypt(storedStarted);
						_started = new DateTime(long.Parse(decodedStarted)).ToUniversalTime();
					}
				}
				else if (PersistedStorage
					   .HasProperty(SPFarm.Local, unlockName))
				{
					var storedStarted =
						PersistedStorage.GetProperty(SPFarm.Local, unlockName);
					var decodedStarted = PersistedStorage.Decrypt(storedStarted);
					_started = new DateTime(long.Parse(decodedStarted)).ToUniversalTime();
				}
			}
			if (GetElapsedSeconds() <= RemainingSeconds)
				return true;

			LicenseSettings2.ReportError("VLM error: Time expired, started date: " + _started.ToString(), c, false);

			return false;
		}

		protected override int ComputeCurrentValue()
		{
			return GetElapsedSeconds();
		}

		/// <summary>
		/// Held under the provider's cache lock so the clock read and comparison are not
		/// interleaved with other cache work. A start later than now counts as no time spent if the
		/// config says the clock was set, otherwise as the whole allowance used; other cases give
		/// whole seconds truncated.
		/// </summary>
		internal int GetElapsedSeconds()
		{
			if (_started == DateTime.MinValue)
				throw new SecureLicenseException("E_TimeNotValidated");

			lock (SecureLicenseProvider.CacheLock)
			{
				DateTime currentTime = (DateTime)GetCurrentTime();
				if (currentTime == DateTime.MaxValue)
					return RemainingSeconds;
				DateTime started = _started;
				if (started > currentTime)
				{
					SecureLicenseContext chain = SecureLicenseContext.CurrentContext;
					if (chain != null && chain.LicenseConfig != null && chain.LicenseConfig.ClockWasSet)
						return 0;

					return RemainingSeconds;
				}
				return (int)(currentTime - started).TotalSeconds;
			}
		}

		/// <summary>
		/// Returns the UTC time plus any test offset, boxed. While _tryCount is a multiple of 5 it
		/// also collects the newest write time of files it cannot open for writing; the counter is
		/// raised only here, so from 0 it becomes 1 and this instance does not scan again.
		/// </summary>
		private object GetCurrentTime()
		{
			DateTime currentTime = DateTime.UtcNow;
			if (_offset != TimeSpan.Zero)
				currentTime += _offset;

			DateTime fileDate = DateTime.MinValue;
			DateTime registryDate = DateTime.MinValue;
			if (_tryCount % 5 == 0)
			{
				_tryCount++;
				string path;

				// *** FILE ***
				try
				{
					string[] drives = Environment.GetLogicalDrives();

					foreach (string drive in drives)
					{
						// Only drives whose type code is 3 are examined.
						if (LicenseSecurity.GetDriveType(drive) != 3) continue;

						path = Path.Combine(drive, "page" + "file" + "." + "sys");

						if (!File.Exists(path)) continue;
						try
						{
							// Opening for write succeeds only when nothing holds the file; the
							// write time is read only when the open fails.
							FileStream stream = File.OpenWrite(path);
							stream.Close();
						}
						catch
						{
							DateTime writeDate = File.GetLastWriteTimeUtc(path);
							if (writeDate > fileDate)
								fileDate = writeDate;
						}
					}
				}
				catch { }

				// *** REGISTRY ***
				try
				{
					StringBuilder profile = new StringBuilder(256);
					// A nonzero result means the folder path was not found, so the profile file
					// check is skipped.
					int result = LicenseSecurity.SHGetFolderPath(IntPtr.Zero,
						 40, IntPtr.Zero, 0, profile);

					if (result == 0)
					{
						profile.Append('\\');
						profile.Append("NT");
						profile.Append("user");
						profile.Append(".");
						profile.Append("dat");
						path = profile.ToString();

						try
						{
							FileStream stream = File.OpenWrite(path);
							stream.Close();
						}
						catch
						{
							registryDate = File.GetLastWriteTimeUtc(path);
						}
					}
				}
				catch { }

				// *** Ultimate Date ***
				if (fileDate > registryDate)
					registryDate = fileDate;
				// A clock more than 2 hours behind the newest file write time is reported, and the
				// license's cached data is cleared so it is not reused; the returned time is not
				// corrected.
				if (currentTime < registryDate)
				{
					TimeSpan spread = registryDate - currentTime;
					if (spread.TotalHours > 2.0d)
					{
						SecureLicenseContext.ReportError("E_InvalidClock", this,
							 new SecureLicenseException("Clock has been modified."),
							 ErrorSeverity.High, true);
						License._cacheData = null;
					}
				}
			}

			return currentTime;
		}

		/// <summary>
		/// Lifetime terms expire by date, so the base count check never marks them reached.
		/// </summary>
		protected override bool CheckLimitReached(int maxAmount)
		{
			if (_timeLimitType == LicenseTerm.Lifetime)
				return false;

			return base.CheckLimitReached(maxAmount);
		}

		/// <summary>
		/// Within the limit nothing is needed; out of time with no way to extend, Grant is
		/// returned; otherwise Retry lets an extension be attempted.
		/// </summary>
		public override PeekResult Peek(SecureLicenseContext context)
		{
			if (IsWithinLimit(context, false))
				return PeekResult.Nothing;
			else if (!CanExtend)
				return PeekResult.Grant;

			return PeekResult.Retry;
		}

		/// <summary>
		/// Builds the remaining and total text. For Lifetime, remaining is the time to expiry and
		/// total adds the time spent. For other terms, an Amount of 3600 with 1000 spent shows 2600
		/// of 3600, and remaining never goes below 0.
		/// </summary>
		public override string ComputeCode(SecureLicenseContext context)
		{
			long seconds = RemainingSeconds;
			int timeSpent = GetElapsedSeconds();

			if (_timeLimitType == LicenseTerm.Lifetime)
				return LicenseLog.GetMessage("M_TimeRemaining",
						 LicenseChecker.FormatTimeLimit(seconds, seconds, false),
						 LicenseChecker.FormatTimeLimit(seconds + timeSpent, seconds + timeSpent, true));

			return LicenseLog.GetMessage("M_TimeRemaining",
				 LicenseChecker.FormatTimeLimit(Math.Max(0L, (seconds - timeSpent)), seconds, false),
				 LicenseChecker.FormatTimeLimit(seconds, seconds, true));
		}

		/// <summary>
		/// Gives a 0-to-end range for progress display. Lifetime extends end by the time spent, so
		/// current counts up toward expiry; out of time, current is set to end.
		/// </summary>
		public override void GetLimits(SecureLicenseContext context, out int start, out int end, out int current)
		{
			start = 0;
			end = RemainingSeconds;
			int timeSpent = GetElapsedSeconds();
			if (IsWithinLimit(context, false))
			{
				if (_timeLimitType == LicenseTerm.Lifetime)
					end = end + timeSpent;
				current = Math.Min(timeSpent, end);
			}
			else
				current = end;
		}
	}
}
