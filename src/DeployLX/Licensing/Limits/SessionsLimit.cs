/*
 * Caps how many ASP.NET sessions may use a license at once. CheckSessions, called by Validate,
 * Granted and Peek, keeps a table per limit in License.SessionStore that maps session IDs to when
 * each was last seen. It admits a new session while the table holds fewer than MaxSessions
 * entries; otherwise it frees at most one entry idle longer than SessionTimeout seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>Implements the ASP.NETSessions template.</summary>
	[Serializable]
	internal class SessionsLimit : Limit
	{
		/// <summary>
		/// Defaults are 1 session and 60 seconds; WriteToXml omits these values and ReadFromXml
		/// restores them when absent.
		/// </summary>
		private int _allowed = 1;
		private int _timeout = 60;
		
		public SessionsLimit()
		{
		}
		
		/// <summary>Gets or sets the maximum number of users that can access the website simultaneously.</summary>
		public int MaxSessions
		{
			get
			{
				return _allowed;
			}
			set
			{
				EnsureWritable();
				ArgumentGuard.AtLeast(value, 0, "Allowed");
				if (_allowed != value)
				{
					_allowed = value;
					RaisePropertyChanged("Allowed");
				}
			}
		}
		
		/// <summary>Gets or sets the timeout value for user to free up a session (0 is no timeout).</summary>
		public int SessionTimeout
		{
			get
			{
				return _timeout;
			}
			set
			{
				EnsureWritable();
				ArgumentGuard.AtLeast(value, 0, "Timeout");
				if (_timeout != value)
				{
					_timeout = value;
					RaisePropertyChanged("Timeout");
				}
			}
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_SessionsLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Sessions"</summary>
		public override string Name
		{
			get
			{
				return "Sessions";
			}
		}
		
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (!CheckSessions(context, true))
				return ValidationResult.Invalid;
			return base.Validate (context);
		}
		
		protected bool CheckSessions(SecureLicenseContext c, bool showMessages)
		{
			HttpContext hc = c.GetHttpContext();
			System.Web.SessionState.HttpSessionState s = null;
			if (hc != null)
				s = hc.Session;
			// Outside a request with session state, only web controls and web services fail; other
			// callers pass.
			if (hc == null || s == null)
			{
				if (c.LicensedInstance is Control || c.LicensedInstance is WebService)
				{
					if (showMessages)
						c.RaiseMessage("E_MissionContextOrSession", this, new object[0]);
					return false;
				}
				return true;
			}
			// HttpSessionState.Timeout is in minutes and is converted to seconds: a 20-minute
			// timeout gives 1200, which fails when SessionTimeout is 3600.
			if (s.Timeout * 60 < SessionTimeout)
			{
				if (showMessages)
					c.RaiseMessage("E_SessionTimeoutTooShort", this, new object[] { LicenseChecker.FormatDuration(SessionTimeout, 3600L, true) });
				return false;
			}
			Hashtable ht = License.SessionStore[QualifiedLimitId] as Hashtable;
			if (ht == null)
			{
				ht = new Hashtable();
				License.SessionStore[QualifiedLimitId] = ht;
			}
			if (ht[s.SessionID] == null)
			{
				// With MaxSessions 0, every new session is refused.
				if (ht.Count >= _allowed)
				{
					// he maybe didn't close out his session correctly.  see if we can boot somebody out
					foreach(string sessionId in ht.Keys)
					{
						// Example: MaxSessions 2, timeout 60, sessions last seen at 10:00:00 and
						// 10:00:50. A new session at 10:01:30 evicts the first, whose expiry of
						// 10:01:00 is earlier. The loop stops after one removal, which is also
						// required because the Hashtable cannot change while its keys are
						// enumerated.
						DateTime lastContact = ((DateTime)ht[sessionId]).AddSeconds(_timeout);
						if (lastContact < c.TestDate)
						{
							ht.Remove(sessionId);
							break;
						}
					}
					if (ht.Count >= _allowed)
					{
						if (showMessages)
							c.RaiseMessage("E_TooManySessions", this, new object[0]);
						return false;
					}
				}
				ht[s.SessionID] = c.TestDate;
			}
			else
			{
				// A known session refreshes its last-seen time, which is also stored in the
				// session under Ping.
				s["Ping"] = c.TestDate;
				ht[s.SessionID] = c.TestDate;
			}
			return true;
		}
		
		public override ValidationResult Granted(SecureLicenseContext context)
		{
			if (!CheckSessions(context, true))
				return ValidationResult.Invalid;
			return base.Granted (context);
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			if (!CheckSessions(context, false))
				return PeekResult.Denied;
			return base.Peek (context);
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			string s = reader.GetAttribute("allowed");
			if (s != null)
				_allowed = LicenseChecker.ParseInt32(s);
			else
				_allowed = 1;
			s = reader.GetAttribute("timeout");
			if (s != null)
				_timeout = LicenseChecker.ParseInt32(s);
			else
				_timeout = 60;
			return ReadChildren(reader);
		}
		
		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			if (_allowed != 1)
				writer.WriteAttributeString("allowed", _allowed.ToString());
			if (_timeout != 60)
				writer.WriteAttributeString("timeout", _timeout.ToString());
			return true;
		}
	}
}
