/*
 * Finds, grants and caches licenses for licensed types, and runs the activation-deactivation pass
 * for a given license. ValidateCore searches license sources in a fixed order, and FindLicense,
 * TryLicense and RetryValidation walk each candidate through signature checks, unlocking and
 * validation. FinalizeLicense then grants the winner and stores it in a process-wide cache keyed
 * by assembly fingerprints and type names. All validation and cache changes take the shared
 * SyncRoot lock, so only one validation runs at a time. Delayed-validation events raised with a
 * context are queued and delivered on one background worker thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Prirador.Licensing.Helpers;
namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// A LicenseProvider whose state is all static, so every instance and every static caller share
	/// one cache, one event queue and one lock.
	/// </summary>
	internal sealed class SecureLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// Maps cache keys built in FinalizeLicense to granted SecureLicense objects; the clear
		/// methods snapshot entries under SyncRoot and dispose them outside it.
		/// </summary>
		private static Hashtable licenseCache = new Hashtable();

		/// <summary>
		/// Auto-reset signal that wakes the queue worker once for each Set; the worker then drains
		/// every job queued so far.
		/// </summary>
		private static AutoResetEvent queueSignal = new AutoResetEvent(false);

		/// <summary>
		/// Per type full name, the registered licenses with the most recent registration first.
		/// </summary>
		private static Dictionary<string, List<SecureLicense>> registeredLicenses = new Dictionary<string, List<SecureLicense>>();

		/// <summary>
		/// Process-wide lock taken for the whole of ValidateCore and ValidateWithLimits, and for
		/// cache, queue-creation, registration and processor-table changes.
		/// </summary>
		public static readonly object SyncRoot = new object();

		public static readonly object CacheLock = new object();

		/// <summary>
		/// Created on first use by EnqueueJob together with its worker thread; null until some
		/// delayed event is raised with a context.
		/// </summary>
		private static Queue validationQueue;

		/// <summary>
		/// Context of the validation in progress; each validation saves the old value and restores
		/// it in its finally, so nested validations unwind correctly.
		/// </summary>
		private static SecureLicenseContext currentContext;

		private static bool isProcessExiting;

		/// <summary>
		/// Carries activation codes from the LimitValidationTask's DoWork back to the thread that
		/// waits for it.
		/// </summary>
		private static string[] lastActivationCodes;

		/// <summary>
		/// Maps "assembly full name:algorithm" keys to ProcessorRegistration entries; at most one
		/// entry exists per key.
		/// </summary>
		private static Hashtable processors = new Hashtable();

		/// <summary>
		/// One queued event delivery: the multicast delegate captured when the job is queued, plus
		/// the arguments passed to it.
		/// </summary>
		private struct ValidationJob
		{
			public SecureLicenseContext Context;

			public Delegate Handler;

			public object[] Arguments;

			public ValidationJob(SecureLicenseContext context, Delegate del, params object[] args)
			{
				Context = context;
				Handler = del;
				this.Arguments = args;
			}
		}

		/// <summary>
		/// Records a processor object and the instance method found on it by name, for one assembly
		/// and algorithm pair.
		/// </summary>
		internal sealed class ProcessorRegistration
		{
			public Assembly OwnerAssembly;

			public CodeAlgorithm Algorithm;

			public object Processor;

			public string MethodName;

			public MethodInfo Method;

			public string ErrorKey;
		}

		public static event ValidationEventHandler DelayedValidationFailed;

		/// <summary>
		/// With a context the event is queued and delivered later on the worker thread; with a null
		/// context it is raised at once on the caller's thread. The delegate is captured now, so
		/// handlers added or removed later do not affect a queued job.
		/// </summary>
		internal static void RaiseDelayedValidationFailed(SecureLicenseContext context, ValidationEventArgs e)
		{
			if (DelayedValidationFailed != null)
			{
				if (context != null)
				{
					EnqueueJob(new ValidationJob(context, DelayedValidationFailed, new object[] { null, e }));
				}
				else
				{
					DelayedValidationFailed(null, e);
				}
			}
		}

		/// <summary>
		/// Queues a job and wakes the worker, creating the queue and its thread on the first call.
		/// </summary>
		private static void EnqueueJob(ValidationJob job)
		{
			if (validationQueue == null)
			{
				object obj;
				Monitor.Enter(obj = SyncRoot);
				try
				{
					// Checked again under the lock so two threads racing on the first call create
					// only one queue and one worker.
					if (validationQueue == null)
					{
						validationQueue = new Queue();
						Thread thread = new Thread(new ThreadStart(ProcessQueue));
						// A background thread does not keep the process alive, so the endless
						// ProcessQueue loop needs no stop signal.
						thread.IsBackground = true;
						thread.Start();
					}
				}
				finally
				{
					Monitor.Exit(obj);
				}
			}
			// More than 1024 pending jobs is treated as an error and the new job is refused with
			// an exception.
			if (validationQueue.Count > 1024)
			{
				throw new SecureLicenseException("E_ValidationOverflow");
			}
			validationQueue.Enqueue(job);
			// Wakes the worker; several Set calls before it runs still lead to one drain that
			// takes all the jobs.
			queueSignal.Set();
		}

		public static event ValidationEventHandler DelayedValidationComplete;

		/// <summary>
		/// Same queued-or-immediate rule as the failure event, for completed delayed validations.
		/// </summary>
		internal static void RaiseDelayedValidationComplete(SecureLicenseContext context, ValidationEventArgs e)
		{
			if (DelayedValidationComplete != null)
			{
				if (context != null)
				{
					EnqueueJob(new ValidationJob(context, DelayedValidationComplete, new object[] { null, e }));
				}
				else
				{
					DelayedValidationComplete(null, e);
				}
			}
		}

		public static event ValidationEventHandler ErrorOccurred;

		/// <summary>
		/// Always raised synchronously on the caller's thread with a null sender.
		/// </summary>
		internal static void RaiseErrorOccurred(ValidationEventArgs e)
		{
			if (ErrorOccurred != null)
			{
				ErrorOccurred(null, e);
			}
		}

		/// <summary>
		/// Worker loop started by EnqueueJob: it waits for the signal, then dequeues and invokes
		/// jobs until the queue is empty, and repeats forever.
		/// </summary>
		private static void ProcessQueue()
		{
			while (true)
			{
				queueSignal.WaitOne(System.Threading.Timeout.Infinite, false);
				while (validationQueue.Count > 0)
				{
					ValidationJob job = (ValidationJob)validationQueue.Dequeue();
					// DynamicInvoke calls every handler in the captured multicast delegate with
					// the stored (null, e) arguments.
					job.Handler.DynamicInvoke(job.Arguments);
				}
			}
		}

		public static event HelpRequestedHandler HelpRequested;

		internal static void RaiseHelpRequested(LimitEventArgs e)
		{
			if (HelpRequested != null)
			{
				HelpRequested(null, e);
			}
		}

		/// <summary>
		/// True when at least one handler would actually receive the failure event. A static
		/// handler counts as live, an instance handler counts when its target is non-null, and a
		/// WeakReference target counts only while alive with a non-null Target. For example, a list
		/// holding one dead WeakReference and nothing else yields false.
		/// </summary>
		public static bool HasDelayedValidationSubscribers
		{
			get
			{
				if (DelayedValidationFailed == null)
				{
					return false;
				}
				Delegate[] invocationList = DelayedValidationFailed.GetInvocationList();
				for (int num = 0; num < invocationList.Length; num++)
				{
					Delegate @delegate = invocationList[num];
					// A null Target means a static method, which counts whenever its Method is
					// set.
					if (@delegate.Target == null)
					{
						if (@delegate.Method == null)
						{
							continue;
						}
						return true;
					}
					object obj = @delegate.Target;
					WeakReference weakReference = obj as WeakReference;
					if (weakReference != null)
					{
						if (!weakReference.IsAlive)
						{
							continue;
						}
						obj = weakReference.Target;
					}
					if (obj != null)
					{
						return true;
					}
				}
				return false;
			}
		}

		public static SecureLicenseContext CurrentValidationContext
		{
			get
			{
				return currentContext;
			}
		}

		public static bool IsProcessExiting
		{
			get
			{
				return isProcessExiting;
			}
		}

		/// <summary>
		/// Hooks process exit, AppDomain unload and WinForms application exit, so the cache is
		/// cleared and IsProcessExiting is set at shutdown.
		/// </summary>
		static SecureLicenseProvider()
		{
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnProcessExit);
			System.Windows.Forms.Application.ApplicationExit += new EventHandler(OnProcessExit);
		}

		/// <summary>
		/// Sets the exit flag first, so code that runs during the cache clear can check
		/// IsProcessExiting.
		/// </summary>
		private static void OnProcessExit(object sender, EventArgs e)
		{
			isProcessExiting = true;
			ClearCacheIfUnlocked();
		}

		/// <summary>
		/// StackTrace(1, false) skips this method's own frame, so the context sees the caller's
		/// stack.
		/// </summary>
		public static SecureLicense Validate(object instance, Type type, LicenseSettings requestInfo)
		{
			return ValidateCore(instance, type, requestInfo, null, new StackTrace(1, false));
		}

		/// <summary>
		/// Searches license sources in order: the enterprise license stored on the target server,
		/// the product-tag license stored there, then the embedded license file, and finally the
		/// licenses deferred by those passes. The first license that FinalizeLicense accepts is
		/// returned. If none is found and a context exists, NoLicenseException is thrown from the
		/// finally block, even when an unexpected exception was logged first. That exception is
		/// rethrown as is only when it occurs before the context is built.
		/// </summary>
		private static SecureLicense ValidateCore(object instance, Type type, LicenseSettings requestInfo, LicenseContext licenseContext, StackTrace stackTrace)
		{
			if (instance == null && type == null)
			{
				throw new ArgumentNullException("instance");
			}
			if (type == null)
			{
				type = instance.GetType();
				// For an ASP.NET page whose assembly carries GeneratedCodeAttribute, the check is
				// made against the page's base type instead of the generated class.
				if (instance is System.Web.UI.Page && Attribute.GetCustomAttribute(type.Assembly, typeof(System.CodeDom.Compiler.GeneratedCodeAttribute)) != null)
				{
					type = type.BaseType;
				}
			}
			SecureLicense result;
			object obj;
			// Held for the whole search, so validations in the process run one at a time, and
			// nested validations on the same thread re-enter the lock.
			Monitor.Enter(obj = SyncRoot);
			try
			{
				result = null;
				ArrayList deferredLicenses = new ArrayList();
				SecureLicenseContext previousContext = null;
				SecureLicenseContext context = null;
				CultureInfo cultureInfo = null;
				IntPtr oldRedirection = IntPtr.Zero;
				try
				{
					// WOW64 file-system redirection is turned off only under these conditions, and
					// a failure to turn it off is ignored; the innermost finally turns it back on
					// only when a non-zero handle was saved.
					if (LicenseSecurity.IsWow64 && (int)RuntimeInfo.Current.PackedVersion > 81)
					{
						try
						{
							LicenseSecurity.Wow64DisableWow64FsRedirection(ref oldRedirection);
						}
						catch
						{
						}
					}
					// Caller settings are locked before use; with no settings, a default set is
					// made that allows demo licenses.
					if (requestInfo != null)
					{
						requestInfo.Lock();
					}
					else
					{
						requestInfo = new LicenseSettings();
						requestInfo.AllowDemo = true;
					}
					cultureInfo = LicenseChecker.SetInvariantCulture();
					// An explicit LicenseContext, as passed by GetLicense, takes precedence over
					// LicenseManager.CurrentContext.
					context = new SecureLicenseContext(((licenseContext == null) ? LicenseManager.CurrentContext : licenseContext), type, instance, requestInfo, stackTrace);
					// The old context is saved so the finally block can restore it for an outer
					// validation on the same thread.
					previousContext = currentContext;
					currentContext = context;
					LicenseSettings2.InitProductInfo(context, type);
					SecureLicenseContext.CurrentContext = context;
					// Each stored source is parsed as license XML and searched with trialsLast
					// false, so licenses that are not serial-unlocked are added to
					// deferredLicenses and not tried yet.
					if (PersistedStorage.HasProperty(LicenseSettings2.TargetServer, Constants.EnterpriseLicenseName))
					{
						string text = PersistedStorage.GetProperty(LicenseSettings2.TargetServer, Constants.EnterpriseLicenseName);
						LicenseFile licenseFile = new LicenseFile();
						licenseFile.LoadXml(text);
						result = FinalizeLicense(context, FindLicense(context, licenseFile.Licenses, false, deferredLicenses));
						if (result != null)
						{
							SecureLicense result2 = result;
							return result2;
						}
					}
					// The product-tag source is skipped for any type whose name contains
					// "ELicense".
					if (result == null && !type.Name.Contains("ELicense") && PersistedStorage.HasProperty(LicenseSettings2.TargetServer, LicenseSettings2.GetProductTag()))
					{
						string text2 = PersistedStorage.GetProperty(LicenseSettings2.TargetServer, LicenseSettings2.GetProductTag());
						LicenseFile licenseFile2 = new LicenseFile();
						licenseFile2.LoadXml(text2);
						result = FinalizeLicense(context, FindLicense(context, licenseFile2.Licenses, false, deferredLicenses));
						if (result != null)
						{
							SecureLicense result3 = result;
							return result3;
						}
					}
					if (result == null)
					{
						try
						{
							// The embedded file, or a newer local data file, comes from
							// LoadLicenseFile; load errors are logged as E_NoLicensesFound and the
							// search goes on.
							LicenseFile licenseFile3 = LoadLicenseFile(type);
							if (licenseFile3 != null)
							{
								result = FinalizeLicense(context, FindLicense(context, licenseFile3.Licenses, false, deferredLicenses));
							}
							else
							{
								// With no embedded file, deferredLicenses holds only what the
								// stored sources added, and the last pass runs over that.
								context.RaiseError("E_NoLicensesFound", null, null, ErrorSeverity.High, new object[] { LicenseLog.GetMessage("M_CurrentAssembly", new object[0]) });
							}
						}
						catch (Exception ex)
						{
							context.RaiseError("E_NoLicensesFound", null, ex, ErrorSeverity.Exception, new object[] { LicenseLog.GetMessage("M_CurrentAssembly", new object[0]) });
						}
					}
					// The first passes collect deferred licenses in deferredLicenses. This last pass
					// tries them with trialsLast set, so trial licenses come after every other
					// candidate.
					if (result == null)
					{
						result = FinalizeLicense(context, FindLicense(context, deferredLicenses, true, null));
					}
					if (result != null)
					{
						SecureLicense result4 = result;
						return result4;
					}
				}
				catch (Exception ex2)
				{
					// The unexpected error is logged on the context and result is reset, so the
					// finally block turns the failure into NoLicenseException.
					result = null;
					if (context != null)
					{
						object info = context.LicenseConfig.Info;
						context.RaiseError("E_UnexpectedValidate", null, ex2, ErrorSeverity.High, new object[0]);
					}
					else
					{
						throw;
					}
				}
				finally
				{
					try
					{
						if (context != null)
						{
							// On failure, developer mode adds an E_StoppedLooking note and a
							// failure report is started; errors from the report are ignored so
							// cleanup continues.
							if (result == null)
							{
								if (context.IsDeveloperMode)
								{
									context.RaiseError("E_StoppedLooking", null, null, ErrorSeverity.Low, new object[0]);
								}
								try
								{
									context.StartFailureReport();
								}
								catch
								{
								}
							}
							// In developer mode without debug logging, a web request gets a yellow
							// notice banner placed after the host control.
							if (context.LicenseConfig.DeveloperMode && !context.LicenseConfig.DebugLogging && LicenseChecker.IsWebRequest)
							{
								context.RegisterPageValidation("<div style=\"background-color:yellow;color:black;padding: 5px; font: bold 10pt Tahoma\">" + LicenseLog.GetMessage("M_UsingDeveloperMode", new object[0]) + "</div>", "DLX_DeveloperMode", null, MessageStyle.AfterHostControl, false);
							}
							try
							{
								context.ReleaseIfUnused();
							}
							catch
							{
							}
						}
						// The previous context, the culture and the static current context are
						// restored before any exception is thrown, so a failed validation does not
						// leave its context active.
						currentContext = previousContext;
						if (cultureInfo != null)
						{
							try
							{
								LicenseChecker.RestoreCulture(cultureInfo);
							}
							catch
							{
							}
						}
						SecureLicenseContext.CurrentContext = null;
						// Thrown inside the nested finally, so WOW64 redirection is still reverted
						// before the exception leaves.
						if (result == null && context != null)
						{
							throw new NoLicenseException(context);
						}
					}
					finally
					{
						// A zero handle means redirection was never disabled, so nothing is
						// reverted.
						if (oldRedirection != IntPtr.Zero)
						{
							LicenseSecurity.Wow64RevertWow64FsRedirection(oldRedirection);
						}
					}
				}
				return result;
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}

		/// <summary>
		/// Passes the caller's frame as the stack and hands back any activation codes produced.
		/// </summary>
		public static bool ValidateOut(SecureLicense license, object instance, Type type, LicenseSettings info, out string[] activationCodes)
		{
			return ValidateWithLimits(license, instance, type, info, new StackTrace(1, false), out activationCodes);
		}

		public static bool TryValidate(SecureLicense license, object instance, Type type, LicenseSettings info)
		{
			string[] array;
			return ValidateWithLimits(license, instance, type, info, new StackTrace(1, false), out array);
		}

		/// <summary>
		/// Runs deactivation on every activation limit of the license that takes part in
		/// deactivation and has an activation to undo. It returns true only when all of them pass
		/// both the check and commit phases and the deactivated license is saved. It returns false
		/// when no limit qualifies or any limit refuses. The license's cache entries are always
		/// invalidated at the end.
		/// </summary>
		internal static bool ValidateWithLimits(SecureLicense license, object instance, Type type, LicenseSettings info, StackTrace stackTrace, out string[] activationCodes)
		{
			ArgumentGuard.NotNull(license, "license");
			if (instance == null && type == null)
			{
				throw new ArgumentNullException("instance");
			}
			if (type == null)
			{
				type = instance.GetType();
			}
			activationCodes = null;
			// Off STA threads, outside services and outside web requests, the work goes to a
			// LimitValidationTask and this thread blocks until it ends; the task's DoWork calls
			// this same method, and its error, result and activation codes are copied back here.
			if (System.Threading.Thread.CurrentThread.ApartmentState != ApartmentState.STA && !LicenseChecker.IsService && !LicenseChecker.IsWebRequest)
			{
				LimitValidationTask task = new LimitValidationTask(license, instance, type, info, stackTrace);
				task.StartAndWait();
				if (task.Error != null)
				{
					throw task.Error;
				}
				activationCodes = lastActivationCodes;
				return task.IsValid;
			}
			object obj;
			Monitor.Enter(obj = SyncRoot);
			try
			{
				SecureLicenseContext previousContext = null;
				SecureLicenseContext context = null;
				CultureInfo cultureInfo = null;
				try
				{
					cultureInfo = LicenseChecker.SetInvariantCulture();
					context = new SecureLicenseContext(LicenseManager.CurrentContext, type, instance, info, stackTrace);
					previousContext = currentContext;
					currentContext = context;
					SecureLicenseContext.CurrentContext = context;
					// The context is marked top-level only when someone handles HelpRequested.
					context.IsTopLevel = (HelpRequested != null);
					Limit[] activationLimits = license.Limits.GetLimitsOfType(typeof(ActivationLimit), true);
					if (activationLimits != null)
					{
						bool canDeactivate = false;
						for (int num = 0; num < activationLimits.Length; num++)
						{
							ActivationLimit activationLimit = (ActivationLimit)activationLimits[num];
							// One qualifying limit is enough to start deactivation.
							canDeactivate |= (activationLimit.TakesPartInDeactivation && activationLimit.HasActivationToDeactivate);
						}
						if (canDeactivate)
						{
							context.SetCurrentLicense(license);
							DeactivationPhase currentDeactivationPhase = DeactivationPhase.CheckPermission;
							// Pass 0 asks every qualifying limit for permission; pass 1 commits.
							// Any refusal returns false at once, so in the check pass nothing is
							// committed.
							for (int num = 0; num < 2; num++)
							{
								foreach (ActivationLimit activationLimit2 in activationLimits)
								{
									if (activationLimit2.TakesPartInDeactivation && activationLimit2.HasActivationToDeactivate && activationLimit2.Deactivate(context, true, currentDeactivationPhase) != ValidationResult.Valid)
									{
										bool flag2 = false;
										return flag2;
									}
								}
								currentDeactivationPhase = DeactivationPhase.Commit;
							}
							// The license is marked deactivated and saved in place, and the
							// context's last activation code becomes the single entry of
							// activationCodes.
							license.Deactivate(false);
							license.FileSource.SaveInPlace(true, true);
							if (activationCodes == null)
							{
								activationCodes = new string[1];
							}
							activationCodes[0] = context.lastActivationCode;
							bool flag3 = true;
							return flag3;
						}
					}
					bool flag4 = false;
					return flag4;
				}
				catch (Exception ex)
				{
					throw ex;
				}
				finally
				{
					// The context is disposed only when nothing still uses it, meaning no delayed
					// limits, running report or activation trackers.
					if (context != null && !context.HasDelayedLimits && !context.IsReportRunning && !context.HasActivationTrackers)
					{
						context.Dispose();
					}
					currentContext = previousContext;
					if (cultureInfo != null)
					{
						LicenseChecker.RestoreCulture(cultureInfo);
					}
					// Called while this thread holds SyncRoot; Monitor is re-entrant, so
					// InvalidateLicense's TryEnter succeeds and the cache is cleared
					// synchronously.
					InvalidateLicense(license);
					SecureLicenseContext.CurrentContext = null;
				}
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}

		/// <summary>
		/// Grants the license, then caches it unless demo licenses are allowed. A null license or a
		/// failed grant gives null.
		/// </summary>
		private static SecureLicense FinalizeLicense(SecureLicenseContext context, SecureLicense license)
		{
			if (license == null)
			{
				return null;
			}
			string instanceFingerprint = null;
			if (GrantLicense(context, license) != ValidationResult.Valid)
			{
				return null;
			}
			// With no licensed instance the fingerprint is null, which string concatenation treats
			// as empty.
			instanceFingerprint = ((context.LicensedInstance != null) ? AssemblyFingerprint.GetFingerprint(context.LicensedInstance.GetType().Assembly) : null);
			string name;
			// A license covering "*" or listing no classes is keyed by the instance fingerprint
			// plus the type assembly's fingerprint plus ".*"; otherwise it is keyed by the
			// instance fingerprint plus the type's full name. With no instance and a class list of
			// "Foo.Bar", the key is just "Foo.Bar".
			if (license.Classes.Contains("*") || license.Classes.Count == 0)
			{
				name = instanceFingerprint + AssemblyFingerprint.GetFingerprint(context.LicensedType.Assembly) + ".*";
			}
			else
			{
				name = instanceFingerprint + context.LicensedType.FullName;
			}
			// A different license already cached under the same key is disposed before it is
			// replaced; re-granting the same object leaves the entry alone.
			if (!context.LicenseConfig.AllowDemo)
			{
				license.isLoaded = true;
				SecureLicense secureLicense = licenseCache[name] as SecureLicense;
				if (secureLicense != null && secureLicense != license)
				{
					secureLicense.Dispose();
				}
				if (secureLicense != license)
				{
					licenseCache[name] = license;
				}
			}
			// At design time the license key is saved for the licensed type through the context.
			if (context.UsageMode == LicenseUsageMode.Designtime)
			{
				context.SetSavedLicenseKey(context.LicensedType, license.LicenseKey);
			}
			// Limits are told the license is in use only after it has been granted and cached.
			license.Limits.BeginUse();
			return license;
		}

		/// <summary>
		/// Makes the license read-only and primary, then asks its limits to grant it. On success
		/// the watcher is started, changes are saved and delayed threads begin; on failure the
		/// context is invalidated with an E_CouldNotGrant record.
		/// </summary>
		private static ValidationResult GrantLicense(SecureLicenseContext context, SecureLicense license)
		{
			context.SetCurrentLicense(license);
			ValidationResult result;
			try
			{
				ValidationRecord record = new ValidationRecord("E_CouldNotGrant", license, null, ErrorSeverity.High, new object[0]);
				// Read-only is set before Granted runs, so limits see fixed license data.
				if (!license.IsReadOnly)
				{
					((IChange)license).MakeReadOnly();
				}
				context.SetPrimaryLicense(license);
				ValidationResult validationResult = license.Limits.Granted(context);
				if (validationResult != ValidationResult.Valid)
				{
					context.Invalidate(record);
					result = validationResult;
				}
				else
				{
					license.StartWatcher();
					license.SaveIfChanged(context, false);
					context.StartDelayedThreads();
					result = ValidationResult.Valid;
				}
			}
			finally
			{
				// The current license is cleared whether granting succeeds, fails or throws.
				context.SetCurrentLicense(null);
			}
			return result;
		}

		/// <summary>
		/// Tries the candidates for the licensed type and returns the first that TryLicense
		/// accepts, or null. Developer mode stops the search at any point. For example, a file with
		/// serial license A, trial B and plain C, searched with trialsLast false and a list, tries
		/// A and defers B and C. A second call over that list with trialsLast true tries C first,
		/// then B.
		/// </summary>
		private static SecureLicense FindLicense(SecureLicenseContext context, ICollection licenses, bool trialsLast, ArrayList delayLicenses)
		{
			if (context.IsDeveloperMode)
			{
				return null;
			}
			SecureLicenseCollection secureLicenseCollection = licenses as SecureLicenseCollection;
			ArrayList heldBackTrials = new ArrayList();
			context.SetCurrentLicense(null);
			// Files tried so far are kept on the context, so one file is searched at most once per
			// validation; RetryValidation clears the list so a retry can read them again.
			StringCollection triedFiles = context.ExtraValues["TriedLicenseFiles"] as StringCollection;
			if (triedFiles == null)
			{
				triedFiles = new StringCollection();
				context.ExtraValues["TriedLicenseFiles"] = triedFiles;
			}
			if (secureLicenseCollection != null)
			{
				if (triedFiles.Contains(secureLicenseCollection._licenseFile.Location))
				{
					return null;
				}
				triedFiles.Add(secureLicenseCollection._licenseFile.Location);
				context.AddLicenseFile(secureLicenseCollection.LicenseFile);
				// When the collection came from a named file, the on-disk copy is reread to find
				// out whether it has changed since it was loaded.
				string fileName = secureLicenseCollection.LicenseFile._fileName;
				if (fileName != null)
				{
					try
					{
						LicenseFile licenseFile = null;
						if (!File.Exists(fileName))
						{
							// A missing file is followed only for local data (.ldat) names, and
							// only when LoadLicenseFile gives the same location or the product is
							// enterprise licensed.
							if (!fileName.EndsWith(".ldat"))
							{
								return null;
							}
							licenseFile = LoadLicenseFile(context.LicensedType);
							if ((licenseFile == null || string.Compare(licenseFile.Location, fileName, true) != 0) && !LicenseSettings2.IsEnterpriseLicensed())
							{
								return null;
							}
						}
						else
						{
							licenseFile = new LicenseFile(fileName, false);
						}
						// A disk copy with a different identity or a higher save counter replaces
						// the collection, after a check that this newer file has not been tried
						// already; an unchanged disk copy is disposed.
						if (licenseFile._identity != secureLicenseCollection.LicenseFile._identity || licenseFile._saveCounter > secureLicenseCollection.LicenseFile._saveCounter)
						{
							context.RaiseError("E_OriginalUpdated", licenseFile, null, ErrorSeverity.High, new object[]
							{
								fileName
							});
							secureLicenseCollection = licenseFile.Licenses;
							if (triedFiles.Contains(secureLicenseCollection._licenseFile.Location))
							{
								return null;
							}
							triedFiles.Add(secureLicenseCollection._licenseFile.Location);
						}
						else
						{
							licenseFile.Dispose();
						}
					}
					catch (Exception ex)
					{
						context.RaiseError(null, secureLicenseCollection, ex, ErrorSeverity.High, new object[0]);
						return null;
					}
				}
				// Only licenses that apply to the licensed type's full name are tried; none gives
				// E_NoComponentInLicense.
				licenses = secureLicenseCollection.LicenseFile.GetLicensesForType(context.LicensedType.FullName);
				if (licenses.Count == 0)
				{
					context.RaiseError("E_NoComponentInLicense", secureLicenseCollection, null, ErrorSeverity.High, new object[]
					{
						context.LicensedType.FullName,
						secureLicenseCollection.LicenseFile.DisplayName
					});
					return null;
				}
			}
			foreach (SecureLicense secureLicense in licenses)
			{
				if (context.IsDeveloperMode)
				{
					return null;
				}
				// Template licenses are never tried.
				if (!secureLicense.IsTemplate)
				{
					context.SetCurrentLicense(null);
					// SignatureStatus.User is logged as an invalid signature; any other failed
					// status is logged as a license for a different product.
					SignatureStatus status = context.ValidateLicense(secureLicense);
					if (status != SignatureStatus.Valid)
					{
						if (status == SignatureStatus.User)
						{
							context.RaiseError("E_InvalidSignature", secureLicense, null, ErrorSeverity.Exception, new object[]
							{
								secureLicense.LicenseId,
								secureLicense.FileSource.DisplayName
							});
						}
						else
						{
							context.RaiseError("E_DifferentProduct", secureLicense, null, ErrorSeverity.High, new object[]
							{
								context.LicensedType.FullName,
								secureLicense.FileSource.DisplayName
							});
						}
					}
					else if (context.UnlockLicense(secureLicense))
					{
						// When a debugger is attached or trial info is shown, trial licenses are
						// logged with E_SkipTrial and never tried in this call.
						if (secureLicense.HasTrialLimit && (DeveloperMode.IsDebuggerAttached || context.LicenseConfig.ShowTrialInfo))
						{
							context.RaiseError("E_SkipTrial", secureLicense, null, ErrorSeverity.High, new object[]
							{
								secureLicense,
								secureLicense.FileSource.DisplayName
							});
							continue;
						}
						// Deferral applies only when a delayLicenses list was given and the license
						// is not unlocked by a serial number. When trialsLast is set, trials go to
						// the local list; otherwise every eligible license goes to delayLicenses.
						if ((!trialsLast || secureLicense.HasTrialLimit) && delayLicenses != null && !secureLicense.IsSerialValid)
						{
							if (trialsLast && secureLicense.HasTrialLimit)
							{
								heldBackTrials.Add(secureLicense);
								continue;
							}
							delayLicenses.Add(secureLicense);
							continue;
						}
						// With no deferral list, a trial license that is not serial-unlocked is
						// held back; any other license is tried right away.
						if (secureLicense.HasTrialLimit && trialsLast && !secureLicense.IsSerialValid)
						{
							heldBackTrials.Add(secureLicense);
						}
						else
						{
							SecureLicense secureLicense2 = TryLicense(secureLicense, context, true);
							if (secureLicense2 != null)
							{
								return secureLicense2;
							}
						}
					}
				}
			}
			// Held-back trials are tried only after every other candidate has failed, in the order
			// they were found.
			if (trialsLast && heldBackTrials.Count > 0)
			{
				foreach (SecureLicense secureLicense3 in heldBackTrials)
				{
					if (context.IsDeveloperMode)
					{
						break;
					}
					SecureLicense result = TryLicense(secureLicense3, context, true);
					if (result != null)
					{
						return result;
					}
				}
			}
			context.SetCurrentLicense(null);
			return null;
		}

		/// <summary>
		/// Returns null for a license already in the context or a template license. Debugger hooks
		/// are sampled before validation. A Valid result is returned right away only when hooks
		/// were present; every other outcome goes through RetryValidation if a file is active or
		/// the result is Retry. Exceptions are logged and become null.
		/// </summary>
		private static SecureLicense TryLicense(SecureLicense license, SecureLicenseContext context, bool signatureChecked)
		{
			bool valuesPushed = false;
			SecureLicense result;
			try
			{
				if (context.ContainsLicense(license))
				{
					result = null;
				}
				else if (license.IsTemplate)
				{
					result = null;
				}
				else
				{
					context.SetCurrentLicense(license);
					bool freeOfBreakpoints = context.IsFreeOfBreakpoints();
					if (!signatureChecked)
					{
						SignatureStatus status = context.ValidateLicense(license);
						if (status != SignatureStatus.Valid)
						{
							if (status == SignatureStatus.User)
							{
								context.RaiseError("E_InvalidSignature", license, null, ErrorSeverity.Exception, new object[]
								{
									license.LicenseId,
									license.FileSource.DisplayName
								});
							}
							else
							{
								context.RaiseError("E_DifferentProduct", license, null, ErrorSeverity.High, new object[]
								{
									context.LicensedType.FullName,
									license.FileSource.DisplayName
								});
							}
							result = null;
							return result;
						}
					}
					// The flag is set before PushState so the finally block pops only a state that
					// was pushed, even when validation throws.
					valuesPushed = true;
					context.LicenseConfig.Values.PushState();
					ValidationResult validationResult = license.Validate(context);
					if (validationResult == ValidationResult.Valid)
					{
						if (freeOfBreakpoints)
						{
							result = license;
							return result;
						}
					}
					// A valid result with breakpoints present lands here and gives null unless a
					// retry is pending; a file being active or a Retry result both lead into
					// RetryValidation while the current license is still set.
					if (context.activeFile != null || validationResult == ValidationResult.Retry)
					{
						result = RetryValidation(context);
					}
					else
					{
						result = null;
					}
				}
			}
			catch (Exception ex)
			{
				LicenseSettings2.ReportError(ex.ToString(), context, true);
				result = null;
			}
			finally
			{
				context.SetCurrentLicense(null);
				if (valuesPushed)
				{
					context.LicenseConfig.Values.PopState();
				}
			}
			return result;
		}

		/// <summary>
		/// Counts retries on the context and throws after the count passes 5. The innermost
		/// TryLicense catches that and returns null. The kind of retry depends on what the failed
		/// validation left active.
		/// </summary>
		private static SecureLicense RetryValidation(SecureLicenseContext context)
		{
			context.ReferenceCount++;
			if (context.ReferenceCount > 5)
			{
				throw new SecureLicenseException("E_RetriedTooManyTimes");
			}
			// The tried-file list is cleared so a file can be searched again after it has changed.
			context.ExtraValues.Remove("TriedLicenseFiles");
			SecureLicense result;
			// With nothing active, the context's current license is tried again with its signature
			// checked again.
			if (context.activeLicense == null && context.activeFile == null)
			{
				result = TryLicense(context.CurrentLicense, context, false);
			}
			else if (context.activeLicense == null)
			{
				// An active file is searched with the same two passes as ValidateCore, and the
				// license found is saved back into its file.
				ArrayList deferredLicenses = new ArrayList();
				LicenseFile activeFile = context.activeFile;
				SecureLicense secureLicense = FindLicense(context, activeFile.Licenses, false, deferredLicenses);
				if (secureLicense == null)
				{
					secureLicense = FindLicense(context, deferredLicenses, true, null);
				}
				if (secureLicense != null)
				{
					secureLicense.FileSource.Save(context, true);
				}
				result = secureLicense;
			}
			else if (!context.activeLicense.UnlockBySerial)
			{
				// An active license that is not unlocked by serial is simply tried again.
				result = TryLicense(context.activeLicense, context, false);
			}
			else
			{
				// A serial-unlocked license is retried with offline mode forced off; the old
				// setting is restored even if the retry throws.
				bool allowOffline = context.LicenseConfig.AllowOffline;
				SecureLicense result2;
				try
				{
					context.LicenseConfig.AllowOffline = false;
					result2 = TryLicense(context.activeLicense, context, false);
				}
				finally
				{
					context.LicenseConfig.AllowOffline = allowOffline;
				}
				result = result2;
			}
			return result;
		}

		/// <summary>
		/// Retries the context's pending validation and grants and caches the result.
		/// </summary>
		internal static SecureLicense ValidateAndFinalize(SecureLicenseContext context)
		{
			SecureLicense license = RetryValidation(context);
			return FinalizeLicense(context, license);
		}

		/// <summary>
		/// Loads the embedded license resource for the type's assembly ("Enterprise.lic" when
		/// enterprise licensed, otherwise "runtime.lic") and sets its Location to the assembly's
		/// .ldat path. If a local data file exists there, it is returned in place of the embedded
		/// file when its save counter is at least as high. Returns null when the resource cannot be
		/// opened.
		/// </summary>
		public static LicenseFile LoadLicenseFile(Type type)
		{
			string resourceName = "runtime.lic";
			if (LicenseSettings2.IsEnterpriseLicensed())
			{
				resourceName = "Enterprise.lic";
			}
			PriradorTraceProvider.LogTrace("VLM monitoring: Uses lic file " + resourceName);
			using (Stream stream = LicenseChecker.OpenLicenseResource(type, resourceName, out _))
			{
				if (stream != null)
				{
					LicenseFile licenseFile = new LicenseFile();
					licenseFile.LoadFromStream(stream);
					licenseFile.EndLoading();
					string localDataPath = null;
					ITypeResolutionService typeResolutionService;
					string pathOfAssembly;
					// At design time the assembly path comes from the designer's
					// ITypeResolutionService.
					if (LicenseManager.CurrentContext != null)
					{
						typeResolutionService = (LicenseManager.CurrentContext.GetService(typeof(ITypeResolutionService)) as ITypeResolutionService);
						if (typeResolutionService != null)
						{
							pathOfAssembly = typeResolutionService.GetPathOfAssembly(type.Assembly.GetName());
							if (pathOfAssembly != null)
							{
								localDataPath = Path.Combine(pathOfAssembly, type.Assembly.GetName().Name + ".ldat");
							}
						}
					}
					if (localDataPath == null)
					{
						// Otherwise the path comes from the code base, so C:\app\Lib.dll becomes
						// C:\app\Lib.dll.ldat.
						localDataPath = new Uri(type.Assembly.CodeBase).LocalPath + ".ldat";
					}
					licenseFile.Location = localDataPath;
					string alternatePath = LicenseFile.GetAlternatePath(localDataPath);
					// The local data counts as present on disk, in isolated storage or at the
					// alternate path.
					if (File.Exists(localDataPath) || LicenseFile.ExistsInIsolatedStorage(localDataPath) || File.Exists(alternatePath))
					{
						LicenseFile localDataFile = new LicenseFile(localDataPath, true);
						localDataFile.EndLoading();
						// Ties go to local data: embedded counter 3 and local 5 returns local;
						// embedded 7 and local 5 returns the embedded file.
						if (licenseFile._saveCounter <= localDataFile._saveCounter)
						{
							return localDataFile;
						}
					}
					return licenseFile;
				}
			}
			return null;
		}

		/// <summary>
		/// Builds a plain-text report: a heading, a dashed rule, system information, then a second
		/// heading and rule and the list of loaded assemblies.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static string GetSystemInfo()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(LicenseLog.GetMessage("M_SystemInfo", new object[0]));
			stringBuilder.Append(Environment.NewLine);
			stringBuilder.Append("--------------------------------------------------");
			stringBuilder.Append(Environment.NewLine);
			stringBuilder.Append(Environment.NewLine);
			stringBuilder.Append(LicenseChecker.GetSystemInformation());
			stringBuilder.Append(Environment.NewLine);
			stringBuilder.Append(Environment.NewLine);
			stringBuilder.Append(LicenseLog.GetMessage("M_Assemblies", new object[0]));
			stringBuilder.Append(Environment.NewLine);
			stringBuilder.Append("--------------------------------------------------");
			stringBuilder.Append(Environment.NewLine);
			stringBuilder.Append(Environment.NewLine);
			stringBuilder.Append(LicenseChecker.ListLoadedAssemblies());
			return stringBuilder.ToString();
		}

		/// <summary>
		/// If another thread holds SyncRoot, the clear runs asynchronously so this caller never
		/// blocks; otherwise the lock is released at once and the cache is cleared on this thread.
		/// </summary>
		public static void ClearCacheIfUnlocked()
		{
			if (!Monitor.TryEnter(SyncRoot))
			{
				MethodInvoker invoker = new MethodInvoker(ClearCache);
				invoker.BeginInvoke(null, null);
				return;
			}
			Monitor.Exit(SyncRoot);
			ClearCache();
		}

		/// <summary>
		/// Entries are copied and the cache emptied under the lock, but disposed after it is
		/// released, because disposal may wait on delayed work.
		/// </summary>
		private static void ClearCache()
		{
			ArrayList arrayList = new ArrayList();
			object obj;
			Monitor.Enter(obj = SyncRoot);
			try
			{
				arrayList.AddRange(licenseCache);
				licenseCache.Clear();
			}
			finally
			{
				Monitor.Exit(obj);
			}
			DisposeEntries(arrayList);
		}

		/// <summary>
		/// Same non-blocking pattern as ClearCacheIfUnlocked, limited to one type.
		/// </summary>
		public static void InvalidateTypeCache(Type type)
		{
			if (!Monitor.TryEnter(SyncRoot))
			{
				TypeInvokeDelegate invoker = new TypeInvokeDelegate(ClearTypeCache);
				invoker.BeginInvoke(type, null, null);
				return;
			}
			Monitor.Exit(SyncRoot);
			ClearTypeCache(type);
		}

		/// <summary>
		/// Removes the cache entries for a type, matching keys that start with the bare full name
		/// (no instance), with the fingerprint plus full name, or with the fingerprint twice plus
		/// ".*" (wildcard entries whose instance is in the same assembly). A null type does
		/// nothing.
		/// </summary>
		private static void ClearTypeCache(Type type)
		{
			if (type == null)
			{
				return;
			}
			string fingerprint = AssemblyFingerprint.GetFingerprint(type.Assembly);
			string key = fingerprint + type.FullName;
			string wildcardKey = fingerprint + fingerprint + ".*";
			string fullName = type.FullName;
			ArrayList arrayList = new ArrayList();
			object obj;
			Monitor.Enter(obj = SyncRoot);
			try
			{
				foreach (DictionaryEntry dictionaryEntry in licenseCache)
				{
					string text = dictionaryEntry.Key as string;
					if (text.StartsWith(fullName) || text.StartsWith(key) || text.StartsWith(wildcardKey))
					{
						arrayList.Add(dictionaryEntry);
					}
				}
				// Matches are removed after the scan, because changing a Hashtable while
				// enumerating it throws.
				foreach (DictionaryEntry dictionaryEntry2 in arrayList)
				{
					licenseCache.Remove(dictionaryEntry2.Key);
				}
			}
			finally
			{
				Monitor.Exit(obj);
			}
			DisposeEntries(arrayList);
		}

		/// <summary>
		/// For each removed entry: clears session data, takes the pending contexts off the license
		/// under the lock, waits on each for its delayed work with an E_CacheReset record, then
		/// disposes the license.
		/// </summary>
		private static void DisposeEntries(ArrayList entries)
		{
			foreach (object obj in entries)
			{
				DictionaryEntry dictionaryEntry = (DictionaryEntry)obj;
				SecureLicense secureLicense = dictionaryEntry.Value as SecureLicense;
				secureLicense.ClearSessionData();
				if (secureLicense.pendingChanges != null)
				{
					ArrayList arrayList = new ArrayList();
					object obj2;
					Monitor.Enter(obj2 = SyncRoot);
					try
					{
						arrayList.AddRange(secureLicense.pendingChanges);
						secureLicense.pendingChanges.Clear();
					}
					finally
					{
						Monitor.Exit(obj2);
					}
					foreach (object obj3 in arrayList)
					{
						SecureLicenseContext context = (SecureLicenseContext)obj3;
						// Each pending context is given 10000 as its wait argument before the
						// license is disposed.
						context.WaitForDelayed(10000, new ValidationRecord("E_CacheReset", null, null, ErrorSeverity.Low, new object[0]), null);
					}
				}
				secureLicense.Dispose();
			}
		}

		/// <summary>
		/// Same non-blocking pattern as ClearCacheIfUnlocked, removing cache entries that match
		/// this license.
		/// </summary>
		public static void InvalidateLicense(SecureLicense license)
		{
			if (!Monitor.TryEnter(SyncRoot))
			{
				LicenseInvokeDelegate invoker = new LicenseInvokeDelegate(ClearLicenseCache);
				invoker.BeginInvoke(license, null, null);
				return;
			}
			Monitor.Exit(SyncRoot);
			ClearLicenseCache(license);
		}

		private static void ClearLicenseCache(SecureLicense license)
		{
			ArrayList arrayList = new ArrayList();
			object obj;
			Monitor.Enter(obj = SyncRoot);
			try
			{
				foreach (DictionaryEntry dictionaryEntry in licenseCache)
				{
					SecureLicense secureLicense = dictionaryEntry.Value as SecureLicense;
					// && binds tighter than ||, so an entry matches either when both the serial number
					// and the file Location are equal, or when LicenseId alone is equal.
					if (secureLicense.SerialNumberValue == license.SerialNumberValue && secureLicense.FileSource.Location == license.FileSource.Location || secureLicense.LicenseId == license.LicenseId)
					{
						arrayList.Add(dictionaryEntry);
					}
				}
				// Removed after enumeration for the same Hashtable reason as in ClearTypeCache.
				foreach (DictionaryEntry dictionaryEntry2 in arrayList)
				{
					licenseCache.Remove(dictionaryEntry2.Key);
				}
			}
			finally
			{
				Monitor.Exit(obj);
			}
			DisposeEntries(arrayList);
		}

		/// <summary>
		/// Adds a license under the type's full name; the list is created with a check repeated
		/// under the lock so racing first registrations share one list.
		/// </summary>
		public static void RegisterLicense(Type type, SecureLicense license)
		{
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}
			if (license == null)
			{
				throw new ArgumentNullException("license");
			}
			string fullName = type.FullName;
			List<SecureLicense> list2;
			if (!registeredLicenses.TryGetValue(fullName, out list2))
			{
				object obj;
				Monitor.Enter(obj = SyncRoot);
				try
				{
					if (!registeredLicenses.TryGetValue(fullName, out list2))
					{
						list2 = new List<SecureLicense>();
						registeredLicenses[fullName] = list2;
					}
				}
				finally
				{
					Monitor.Exit(obj);
				}
			}
			// Inserting at index 0 keeps the newest registration first.
			list2.Insert(0, license);
		}

		/// <summary>
		/// LicenseProvider entry point: passes the given LicenseContext through with no settings,
		/// so ValidateCore uses defaults that allow demos and throws NoLicenseException when no
		/// license is found.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			return ValidateCore(instance, type, null, context, new StackTrace(1, false));
		}

		/// <summary>
		/// Registers one processor per assembly and algorithm; a second registration for the same
		/// pair, or a method name that cannot be found, throws.
		/// </summary>
		public static void RegisterProcessor(Assembly asm, CodeAlgorithm algorithm, object processor, string methodName, string errorKey)
		{
			ArgumentGuard.NotNull(asm, "asm");
			ArgumentGuard.NotNull(processor, "processor");
			ArgumentGuard.NotNull(methodName, "methodName");
			ArgumentGuard.DemandAssembly(asm);
			// Key format is the assembly full name, a colon, then the algorithm's enum name.
			string key = asm.FullName + ":" + algorithm.ToString();
			object obj;
			Monitor.Enter(obj = SyncRoot);
			try
			{
				if (processors[key] != null)
				{
					throw new SecureLicenseException("E_ProcessorAlreadyRegistered");
				}
				ProcessorRegistration registration = new ProcessorRegistration();
				registration.OwnerAssembly = asm;
				registration.Algorithm = algorithm;
				registration.Processor = processor;
				registration.MethodName = methodName;
				registration.ErrorKey = errorKey;
				// The method is looked up case-insensitively among public and non-public instance
				// methods.
				registration.Method = processor.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Public);
				if (registration.Method == null)
				{
					throw new SecureLicenseException("E_ProcessorMethodNotFound", new object[]
					{
						methodName
					});
				}
				processors[key] = registration;
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}

		/// <summary>
		/// Looks up by the licensed type's assembly, so only processors registered by that assembly
		/// are found; returns null if none.
		/// </summary>
		internal static ProcessorRegistration GetRegisteredProcessor(SecureLicenseContext context, CodeAlgorithm algorithm)
		{
			Assembly assembly = context.LicensedType.Assembly;
			return processors[assembly.FullName + ":" + algorithm.ToString()] as ProcessorRegistration;
		}

		private delegate void TypeInvokeDelegate(Type type);

		private delegate void LicenseInvokeDelegate(SecureLicense license);

		/// <summary>
		/// Runs ValidateWithLimits through BackgroundRunner and keeps its result and any exception
		/// for the waiting caller to read.
		/// </summary>
		private class LimitValidationTask : BackgroundRunner
		{
			private object instance;

			private Type type;

			private LicenseSettings info;

			private SecureLicense license;

			private StackTrace stackTrace;

			private Exception error;

			private bool isValid;

			public LimitValidationTask(SecureLicense license, object instance, Type type, LicenseSettings info, StackTrace stackTrace)
			{
				this.license = license;
				this.instance = instance;
				this.type = type;
				this.info = info;
				this.stackTrace = stackTrace;
				this.RethrowOnFailure = true;
			}

			/// <summary>
			/// Exceptions are stored, not thrown, and the caller rethrows them after StartAndWait;
			/// activation codes go to the shared static field.
			/// </summary>
			protected override void DoWork()
			{
				try
				{
					this.isValid = SecureLicenseProvider.ValidateWithLimits(this.license, this.instance, this.type, this.info, this.stackTrace, out SecureLicenseProvider.lastActivationCodes);
				}
				catch (Exception ex)
				{
					this.error = ex;
				}
			}

			public Exception Error
			{
				get
				{
					return this.error;
				}
			}

			public bool IsValid
			{
				get
				{
					return this.isValid;
				}
			}
		}
	}
}
