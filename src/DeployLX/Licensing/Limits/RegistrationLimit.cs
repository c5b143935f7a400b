/*
 * A license limit that governs registration: whether an unregistered user is blocked, reminded
 * later or shown a form, plus the servers, links and fields used for that form. Validate and Peek
 * use the registration and reminder state to choose between raising E_NotRegistered, requesting
 * the registration form and deferring to the base limit. WriteToXml and ReadFromXml map the
 * settings to attributes and to Custom, Server and Required child elements. Register copies the
 * entered values into a license, which can be another registered license in the same file chosen
 * by serial number, and can then activate and open a follow-up page.
 */
using System;
using System.Collections;

namespace DeployLX.Licensing.Limits
{
	[Serializable()]
	class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit
	{
		bool _isMandatory;
		int _reminderPeriod;
		/// <summary>
		/// DateTime.MinValue means no reminder is scheduled; only other values are written to XML,
		/// and a missing attribute restores MinValue.
		/// </summary>
		DateTime _nextReminder = DateTime.MinValue;
		CustomRegistrationFieldCollection _customFields;
		string _followUpUrl;
		string _privacyPolicyAddress;
		string _purchaseUrl;
		UriCollection _servers = new UriCollection();
		bool _canSkipServer;
		int _serverRetries;
		/// <summary>
		/// Defaults to true, so XML holds it only as autoShowForm="false", and any other attribute
		/// value reads back as true.
		/// </summary>
		bool _autoShowForm = true;
		string _logoResource;
		StringCollection _requiredFields;
		string _serialNumberMask;
		bool _isRegistered;
		bool _showActivationOption;

		/// <summary>
		/// Changes inside the three collections are forwarded through RaiseChildChanged, tagged
		/// "CustomFields", "RequiredFields" or "Servers", so that the limit reports them as its own
		/// changes.
		/// </summary>
		public RegistrationLimit()
		{
			_customFields = new CustomRegistrationFieldCollection();
			_customFields.Changed += new LicenseStatusHandler(_customFields_Changed);
			_requiredFields = new StringCollection();
			_requiredFields.Changed += new LicenseStatusHandler(_requiredFields_Changed);
			_servers.Changed += new LicenseStatusHandler(_servers_Changed);
		}

		void _servers_Changed(object sender, CollectionChangeArgs e)
		{
			RaiseChildChanged(sender, "Servers", e);
		}


		void _requiredFields_Changed(object sender, CollectionChangeArgs e)
		{
			RaiseChildChanged(sender, "RequiredFields", e);
		}

		void _customFields_Changed(object sender, CollectionChangeArgs e)
		{
			RaiseChildChanged(sender, "CustomFields", e);
		}

		public bool IsMandatory
		{
			get { return _isMandatory; }
			set
			{
				EnsureWritable();
				if (_isMandatory != value)
				{
					_isMandatory = value;
					RaisePropertyChanged("IsMandatory");
				}
			}
		}

		public int ReminderPeriod
		{
			get { return _reminderPeriod; }
			set
			{
				EnsureWritable();
				ArgumentGuard.AtLeast(value, 0, "ReminderPeriod");
				if (_reminderPeriod != value)
				{
					_reminderPeriod = value;
					RaisePropertyChanged("ReminderPeriod");
				}
			}
		}

		public CustomRegistrationFieldCollection CustomFields
		{
			get { return _customFields; }
		}

		public string FollowUpUrl
		{
			get { return _followUpUrl; }
			set
			{
				EnsureWritable();
				if (_followUpUrl != value)
				{
					// The address is checked before it is stored and before the change is raised,
					// so nothing is stored or announced unless the check returns. An unchanged
					// value is never rechecked.
					Hashing.CheckResourceUri(value, true);
					_followUpUrl = value;
					RaisePropertyChanged("FollowUpUrl");
				}
			}
		}

		public string PrivacyPolicyAddress
		{
			get { return _privacyPolicyAddress; }
			set
			{
				EnsureWritable();
				if (_privacyPolicyAddress != value)
				{
					Hashing.CheckResourceUri(value, true);
					_privacyPolicyAddress = value;
					RaisePropertyChanged("PrivacyPolicyAddress");
				}
			}
		}

		public string PurchaseUrl
		{
			get { return _purchaseUrl; }
			set
			{
				EnsureWritable();
				if (_purchaseUrl != value)
				{
					Hashing.CheckResourceUri(value, true);
					_purchaseUrl = value;
					RaisePropertyChanged("PurchaseUrl");
				}
			}
		}

		public UriCollection Servers
		{
			get { return _servers; }
		}

		public bool CanSkipServer
		{
			get { return _canSkipServer; }
			set
			{
				EnsureWritable();
				if (_canSkipServer != value)
				{
					_canSkipServer = value;
					RaisePropertyChanged("CanSkipServer");
				}
			}
		}

		public int ServerRetries
		{
			get { return _serverRetries; }
			set
			{
				EnsureWritable();
				if (_serverRetries != value)
				{
					_serverRetries = value;
					RaisePropertyChanged("ServerRetries");
				}
			}
		}


		public string LogoResource
		{
			get { return _logoResource; }
			set
			{
				EnsureWritable();
				if (_logoResource != value)
				{
					Hashing.CheckResourceUri(value, true);
					_logoResource = value;
					RaisePropertyChanged("LogoResource");
				}
			}
		}

		public StringCollection RequiredFields
		{
			get { return _requiredFields; }
		}

		public string SerialNumberMask
		{
			get { return _serialNumberMask; }
			set
			{
				EnsureWritable();
				if (_serialNumberMask != value)
				{
					_serialNumberMask = value;
					RaisePropertyChanged("SerialNumberMask");
				}
			}
		}

		public bool IsRegistered
		{
			get { return _isRegistered; }
			set
			{
				EnsureWritable();
				if (_isRegistered != value)
				{
					_isRegistered = value;
					RaisePropertyChanged("IsRegistered");
				}
			}
		}

		public DateTime NextReminder
		{
			get { return _nextReminder; }
			set
			{
				EnsureWritable();
				if (_nextReminder != value)
				{
					_nextReminder = value;
					RaisePropertyChanged("NextReminder");
				}
			}
		}

		public bool ShowActivationOption
		{
			get { return _showActivationOption; }
			set
			{
				EnsureWritable();
				if (_showActivationOption != value)
				{
					_showActivationOption = value;
					RaisePropertyChanged("ShowActivationOption");
				}
			}
		}

		public override string Description
		{
			get { return LicenseLog.GetMessage("M_RegistrationLimitDescription", new object[0]); }
		}

		public override string Name
		{
			get { return "Registration"; }
		}

		public override bool IsGui
		{
			// With AutoShowForm set the limit always counts as GUI; otherwise the base class
			// decides.
			get
			{
				if (_autoShowForm)
					return true;
				return base.IsGui;
			}
		}

		public bool AutoShowForm
		{
			get { return _autoShowForm; }
			set
			{
				EnsureWritable();
				if (_autoShowForm != value)
				{
					_autoShowForm = value;
					RaisePropertyChanged("AutoShowForm");
				}
			}
		}

		protected internal override void MakeReadOnly()
		{
			// The base is locked first, then the custom and required field collections, so later
			// edits to them are refused too.
			base.MakeReadOnly();

			_customFields.MakeReadOnly();
			_requiredFields.MakeReadOnly();
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			// A registered license skips all registration checks. Unregistered, E_NotRegistered is
			// raised only for a mandatory limit when the context is not unattended, or when it is
			// unattended and AutoShowForm is off. For example, an unattended context with a
			// non-mandatory limit whose NextReminder is later than TestDate goes to base.Validate.
			if (_isRegistered)
				return base.Validate(context);

			if (!context.IsUnattended)
			{
				if (_isMandatory)
					return context.RaiseMessage("E_NotRegistered", this, new object[0]);

				return base.Validate(context);
			}

			if (!_isMandatory)
			{
				if (FormShown || _nextReminder > context.TestDate)
					return base.Validate(context);
			}

			if (!_autoShowForm)
			{
				if (!_isMandatory)
					return base.Validate(context);

				return context.RaiseMessage("E_NotRegistered", this, new object[0]);
			}

			return base.Validate(context);
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			// An unregistered limit that shows its form automatically requests the registration
			// form, whatever the base would report.
			if (!_isRegistered && _autoShowForm)
			{
				return PeekResult.Registration;
			}
			return base.Peek(context);
		}

		protected override bool WriteToXml(System.Xml.XmlWriter writer, LicenseXml signing)
		{
			// isRegistered and nextReminder are written only when signing is LicenseXml.None, so
			// they never enter signed output.
			if ((signing == LicenseXml.None) && _isRegistered)
			{
				writer.WriteAttributeString("isRegistered", "true");
			}

			// Each setting is written only when it differs from its default, and ReadFromXml
			// restores that default when the attribute is missing. All attributes come before
			// base.WriteToXml and any child element, because XmlWriter cannot add attributes after
			// child content.
			if (_isMandatory)
			{
				writer.WriteAttributeString("isMandatory", "true");
			}
			if (_showActivationOption)
			{
				writer.WriteAttributeString("showActivationOption", "true");
			}
			if (_canSkipServer)
			{
				writer.WriteAttributeString("canSkipServer", "true");
			}
			if (_serverRetries > 0)
			{
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
			}
			if (!_autoShowForm)
			{
				writer.WriteAttributeString("autoShowForm", "false");
			}
			if (_reminderPeriod > 0)
			{
				writer.WriteAttributeString("reminderPeriod", _reminderPeriod.ToString());
			}
			if ((signing == LicenseXml.None) && _nextReminder != DateTime.MinValue)
			{
				writer.WriteAttributeString("nextReminder", ValueFormatter.DateTimeToXml(_nextReminder));
			}
			if (_serialNumberMask != null)
			{
				writer.WriteAttributeString("serialNumberMask", _serialNumberMask);
			}

			// Addresses are HTML-encoded here and passed through ValueFormatter.Unescape when read
			// back.
			if (_purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", ValueFormatter.HtmlEncode(_purchaseUrl));
			if (_followUpUrl != null)
				writer.WriteAttributeString("followUpUrl", ValueFormatter.HtmlEncode(_followUpUrl));
			if (_privacyPolicyAddress != null)
				writer.WriteAttributeString("privacyPolicyAddress", ValueFormatter.HtmlEncode(_privacyPolicyAddress));

			if (_logoResource != null)
				writer.WriteAttributeString("logoResource", ValueFormatter.HtmlEncode(_logoResource));


			if (!base.WriteToXml(writer, signing))
				return false;
			
			if (_requiredFields.Count > 0)
			{
				_requiredFields.WriteXml(writer, null, "Required", "field");
			}


			foreach (CustomRegistrationField field in _customFields)
			{
				writer.WriteStartElement("Custom");
				if (field.Name == null)
					return false;
				writer.WriteAttributeString("field", field.Name);
				if (field.DisplayName != null)
					writer.WriteAttributeString("displayName", field.DisplayName);
				// The type is stored as its integer value; customType is written only for fields
				// of type LicenseFeatureLevel.Site.
				writer.WriteAttributeString("type", ((int)field.FieldType).ToString());
				if (field.CustomTypeName != null && field.FieldType == LicenseFeatureLevel.Site)
					writer.WriteAttributeString("customType", field.CustomTypeName);

				writer.WriteEndElement();
			}

			foreach (string server in _servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", ValueFormatter.HtmlEncode(server));
				writer.WriteEndElement();
			}

			return true;
		}

		protected override bool ReadFromXml(System.Xml.XmlReader reader)
		{
			// Collections are cleared and every attribute is reset, so reading into an existing
			// limit replaces its state and does not merge into it.
			_servers.Clear();
			_canSkipServer = reader.GetAttribute("canSkipServer") == "true";
			string att = reader.GetAttribute("serverRetries");
			if (att != null)
			{
				_serverRetries = LicenseChecker.ParseInt32(att);
			}
			else
			{
				_serverRetries = 0;
			}

			_customFields.Clear();
			_requiredFields.Clear();
			_isMandatory = reader.GetAttribute("isMandatory") == "true";
			_autoShowForm = reader.GetAttribute("autoShowForm") != "false";
			_isRegistered = reader.GetAttribute("isRegistered") == "true";
			_serialNumberMask = reader.GetAttribute("serialNumberMask");
			_showActivationOption = reader.GetAttribute("showActivationOption") == "true";
			att = reader.GetAttribute("reminderPeriod");
			if (att != null)
			{
				_reminderPeriod = LicenseChecker.ParseInt32(att);
			}
			else
			{
				_reminderPeriod = 0;
			}
			att = reader.GetAttribute("nextReminder");
			if (att != null)
			{
				_nextReminder = ValueFormatter.ParseDateTime(att);
			}
			else
			{
				_nextReminder = DateTime.MinValue;
			}

			_purchaseUrl = ValueFormatter.Unescape(reader.GetAttribute("purchaseUrl"));
			_followUpUrl = ValueFormatter.Unescape(reader.GetAttribute("followUpUrl"));
			_privacyPolicyAddress = ValueFormatter.Unescape(reader.GetAttribute("privacyPolicyAddress"));
			_logoResource = ValueFormatter.Unescape(reader.GetAttribute("logoResource"));

			if (!base.ReadFromXml(reader))
				return false;

			// A self-closing element has no children, so the reader is moved past it and reading
			// ends.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			// Each child is read by its handler, and unknown elements are skipped whole. The first
			// node that is not a start element is taken as the closing tag, consumed, and ends the
			// loop.
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					string fieldName;

					switch (reader.Name)
					{
						case "Server":
							att = reader.GetAttribute("address");
							// A Server without an address, or a Custom element without a field or
							// type, fails the whole read.
							if (att == null)
								return false;
							_servers.AddUri(ValueFormatter.Unescape(att));
							reader.Read();
							continue;

						case "Custom":
							fieldName = reader.GetAttribute("field");
							if (fieldName == null)
								return false;
							string displayName = reader.GetAttribute("displayName");
							att = reader.GetAttribute("type");
							if (att == null)
								return false;
							string customType = reader.GetAttribute("customType");
							_customFields.AddField(new CustomRegistrationField(fieldName, displayName, (LicenseFeatureLevel)LicenseChecker.ParseInt32(att), customType));
							reader.Read();
							continue;

						case "Required":
							// The reader is not advanced here, so ReadXml is relied on to move
							// past the Required element.
							_requiredFields.ReadXml(reader, null, "Required", "field", false);
							continue;

						case "Limit":
							if (!ReadChildLimit(reader))
								return false;
							continue;

						default:
							reader.Skip();
							continue;
					}
				}
				else
				{
					reader.Read();
					break;
				}
			}

			return true;
		}

		public virtual bool ScheduleReminder(SecureLicenseContext c)
		{
			// Mandatory limits cannot be put off. A ReminderPeriod of 14 sets the next reminder to
			// TestDate plus 14 days, while 0 leaves it unchanged and still returns true.
			if (this.IsMandatory)
				return false;

			if (ReminderPeriod > 0)
			{
				// The field is assigned directly, not through the NextReminder setter, so
				// EnsureWritable is not called on this path.
				_nextReminder = c.TestDate.AddDays(ReminderPeriod);
				RaisePropertyChanged("NextReminder");
			}
			return true;
		}

		public virtual bool MarkRegistered(SecureLicenseContext c)
		{
			// Returns false for a mandatory limit and leaves it unregistered.
			if (this.IsMandatory)
				return false;

			_isRegistered = true;
			RaisePropertyChanged("IsRegistered");
			return true;
		}

		public ValidationResult Register(SecureLicenseContext context, bool client, LicenseValuesDictionary values)
		{
			// The values go in a one-element array because RegisterEvent reads them from args[0],
			// the same shape RegisterAsync passes.
			return RegisterEvent(context, client, new object[] { values });
		}

		private ValidationResult RegisterEvent(SecureLicenseContext context, bool client, object[] args)
		{
			try
			{
				bool moreLicenses = false;
				SecureLicense license = License;
				LicenseValuesDictionary registrationInfo = args[0] as LicenseValuesDictionary;

				new ValidationRecord("E_CouldNotRegister", this, null, ErrorSeverity.Normal, new object[0]);

				// When any other license in the same file is already registered, the entered
				// serial number decides which license receives the registration.
				foreach (SecureLicense moreLicense in License.FileSource.Licenses)
				{
					if (moreLicense != License && moreLicense.IsRegistered)
					{
						moreLicenses = true;
						break;
					}
				}

				if (moreLicenses)
				{
					string serialNumber = registrationInfo["serialNumber"];
					license = FindMatchingLicense(context, serialNumber);
					// If no license matches the serial number, or the chosen license refuses it,
					// nothing is copied and the result is Canceled.
					if (license == null || !license.TrySetSerialNumber(context, serialNumber))
						return ValidationResult.Canceled;
				}

				// Every entered key and value, including control keys such as "_autoactivate", is
				// written into the target license's RegistrationInfo.
				foreach (DictionaryEntry entry in registrationInfo)
				{
					license.RegistrationInfo[entry.Key as string] = entry.Value as string;
				}

				// Activation is tried only when asked for, when ValueFormatter.CanActivate(null)
				// allows it, and when the first ActivationLimit found has at least one server.
				if (registrationInfo["_autoactivate"] == "true" && ValueFormatter.CanActivate(null))
				{
					ActivationLimit limit = license.Limits.FindFirstOfType(typeof(ActivationLimit), true) as ActivationLimit;
					if (limit != null && limit.Servers.Count > 0)
					{
						limit.ActivateOnServers(context, true, null);
					}
				}

				// A different license with an UpgradeLimit that matches upgradeSerialNumber must
				// accept that serial number, or the result is Canceled.
				if (license != License)
				{
					UpgradeLimit upgrade = FindUpgradeLimit(context, license, registrationInfo["upgradeSerialNumber"]);
					if (upgrade != null)
					{
						if (!upgrade.RecognizeSerialNumberRequest(context, registrationInfo["upgradeSerialNumber"]))
							return ValidationResult.Canceled;
					}
				}

				// When another license was chosen, this limit stays unregistered, yet IsRegistered
				// is still raised below.
				if (!moreLicenses)
					_isRegistered = true;

				RaisePropertyChanged("IsRegistered");

				if (_followUpUrl != null)
				{
					ResourceValidator.LaunchUrl(ValueFormatter.CreateLicenseUrl(_followUpUrl, SecureLicenseContext.CreateLicensed(license, context)).ToString(), true);
				}

				// When a different license was registered, that license's file and license id
				// are applied to the context in place of this one's.
				return license == License ? ValidationResult.Valid : context.ApplyServerLicense(license.FileSource, license.LicenseId);
			}
			catch (Exception)
			{
				// Any exception thrown during registration, activation or the launching of the
				// follow-up address comes back as Invalid and is not passed on to the caller.
				return ValidationResult.Invalid;
			}
		}

		public RegisterAsyncResult RegisterAsync(SecureLicenseContext context, bool client, LicenseValuesDictionary values, EventHandler completedEvent)
		{
			// Runs the same RegisterEvent as Register, through a RegisterAsyncResult that is given
			// completedEvent as well.
			return new RegisterAsyncResult(new RegisterCallback(RegisterEvent), context, client, new object[] { values }, completedEvent);
		}

		public SecureLicense FindMatchingLicense(SecureLicenseContext c, string serialNumber)
		{
			ArgumentGuard.NotNull(c, "context");
			ArgumentGuard.NotNull(serialNumber, "serialNumber");

			bool moreLicenses = false;
			int keyID;
			byte[] data;

			// Candidates are the other registered licenses in the same file that allow the
			// licensed type's full name. The first whose serial number format parses the given
			// serial number is returned.
			foreach (SecureLicense license2 in License.FileSource.Licenses)
			{
				if (license2.IsRegistered && license2 != this.License && license2.IsComponentAllowed(c.LicensedType.FullName))
				{
					moreLicenses = true;
					if (c.TryParseSerialCode(serialNumber, license2.SerialNumber, out keyID, out data))
					{
						return license2;
					}
				}
			}

			// The invalid-serial message is raised only when candidates existed; with no
			// candidates, null is returned without any message.
			if (moreLicenses)
				c.RaiseMessage("E_InvalidSerialNumber", this, new object[] { serialNumber });

			return null;
		}

		public UpgradeLimit FindUpgradeLimit(SecureLicenseContext context, SecureLicense license, string oldSerialNumber)
		{
			ArgumentGuard.NotNull(context, "context");
			ArgumentGuard.NotNull(license, "license");

			// No old serial number means no upgrade, and no message is raised.
			if (oldSerialNumber == null)
				return null;

			Limit[] limits = license.Limits.GetLimitsOfType(typeof(UpgradeLimit), true);

			foreach (UpgradeLimit limit in limits)
			{
				int keyID;
				byte[] data;

				// Returns the first UpgradeLimit whose serial number info parses the old serial
				// number.
				if (context.TryParseSerialCode(oldSerialNumber, limit.SerialNumberInfo, out keyID, out data))
				{
					return limit;
				}
			}

			// A failed match is reported only for a registered license that has at least one
			// UpgradeLimit.
			if (license.IsRegistered && limits.Length > 0)
				context.RaiseMessage("E_InvalidSerialNumber", license, new object[] { oldSerialNumber });

			return null;
		}
	}
}
