using System;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// A limit that passes only when a local IP address falls in one of Ranges. Base validation
	/// runs only after a match.
	/// </summary>
	[Serializable]
	class IPAddressLimit : Limit
	{
		IPRangeCollection _ranges = new IPRangeCollection();
		public IPAddressLimit()
		{
			_ranges.Changed += new LicenseStatusHandler(_ranges_Changed);
		}

		void _ranges_Changed(object sender, CollectionChangeArgs e)
		{
			// Range edits are also passed to the owning license through OnReadOnlyObjectModified.
			this.RaiseChildChanged(sender, "Ranges", e);
			if (this.License != null)
			{
				this.License.OnReadOnlyObjectModified(e);
			}
		}
		public IPRangeCollection Ranges
		{
			get 
			{
				return _ranges;
			}
		}

		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_IPLimitDescription", new object[0]);
			}
		}

		public override string Name
		{
			get 
			{
				return "IP Address";
			}
		}
		protected internal override string GetLimitName()
		{
			return "IPAddress";
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			// Validate and Granted raise messages on a miss. Peek checks silently.
			if (this.MatchesRequestOrMachine(context, true))
			{
				return base.Validate(context);
			}
			return ValidationResult.Invalid;
		}

		protected bool MatchesRequestOrMachine(SecureLicenseContext context, bool throwOnFail)
		{
			try
			{
				// Under ASP.NET, the request's local server address (LOCAL_ADDR) is checked.
				// Elsewhere, each address the machine name resolves to is checked, and any one
				// match is enough.
				System.Web.HttpContext webCtx = context.GetHttpContext();
				if (webCtx == null)
				{
					// Resolved addresses are cached in the context per LimitId, so DNS is queried
					// once per context.
					System.Net.IPHostEntry ips = context.ExtraValues[LimitId + ".MachineIp"] as System.Net.IPHostEntry;
					if (ips == null)
					{
						ips = System.Net.Dns.Resolve(Environment.MachineName);
						context.ExtraValues[LimitId + ".MachineIp"] = ips;
					}
					foreach (System.Net.IPAddress ip in ips.AddressList)
					{
						foreach (IPRange range in this.Ranges)
						{
							if (range.Contains(ip))
							{
								return true;
							}
						}
					}
					// With no ranges configured, nothing matches and the limit fails.
					if (throwOnFail)
					{
						context.RaiseMessage("E_InvalidMachineIP", this, new object[0]);
					}
				}
				else
				{
					// IPAddress.Parse throws on a missing or malformed value. The catch below
					// reports that as E_InvalidMachineIP.
					System.Net.IPAddress requestIP = System.Net.IPAddress.Parse(webCtx.Request.ServerVariables["LOCAL_ADDR"]);
					foreach (IPRange range in this.Ranges)
					{
						if (range.Contains(requestIP))
						{
							return true;
						}
					}
					if (throwOnFail)
					{
						context.RaiseMessage("E_InvalidRequestIP", this, new object[] { requestIP });
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception, including a DNS failure, ends in false. It is raised as an error
				// only when throwOnFail is set.
				if (throwOnFail)
				{
					context.RaiseError("E_InvalidMachineIP", this, ex, ErrorSeverity.High, new object[0]);
				}
			}
			return false;
		}

		public static int CompareAddresses(System.Net.IPAddress left, System.Net.IPAddress right)
		{
			if (left == null && right == null)
			{
				return 0;
			}
			if (left == null)
			{
				return -1;
			}
			if (right == null)
			{
				return 1;
			}
			if (left.AddressFamily != right.AddressFamily)
			{
				return left.AddressFamily.CompareTo(right.AddressFamily);
			}
			byte[] leftBytes = left.GetAddressBytes();
			byte[] rightBytes = right.GetAddressBytes();
			for (int i = 0 ; i < leftBytes.Length ; i++)
			{
				int result = leftBytes[i].CompareTo(rightBytes[i]);
				if (result != 0)
				{
					return result;
				}
			}
			return 0;
		}

		public override ValidationResult Granted(SecureLicenseContext context)
		{
			if (this.MatchesRequestOrMachine(context, true))
			{
				return base.Granted(context);
			}
			return ValidationResult.Invalid;
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			if (this.MatchesRequestOrMachine(context, false))
			{
				return base.Peek(context);
			}
			// A miss during Peek is reported as NoLimit rather than as a failure.
			return PeekResult.NoLimit;
		}

		/// <summary>
		/// Retrieve the limit's configuration params from the given xml reader.
		/// </summary>
		/// <remarks>
		/// This method is provided for extensibility.
		/// </remarks>
		/// <param name="reader">XmlReader.</param>
		protected override bool ReadFromXml(System.Xml.XmlReader reader)
		{
			// Ranges are replaced, not merged, and an empty element leaves none.
			this._ranges.Clear();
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
						case "Range":
							string first = reader.GetAttribute("first");
							string last = reader.GetAttribute("last");
							// A Range missing either attribute fails the whole read. Ranges added
							// before it stay in the collection.
							if (first == null || first.Length == 0)
							{
								return false;
							}
							if (last == null || last.Length == 0)
							{
								return false;
							}
							
							// Malformed text, mixed families or a None address throw out of the
							// read. Ends given in reverse order are swapped.
							this._ranges.AddItem(new IPRange(System.Net.IPAddress.Parse(first), System.Net.IPAddress.Parse(last)));
							reader.Read();
							break;

						case "Limit":
							// ReadChildLimit advances the reader itself.
							if (!ReadChildLimit(reader))
							{
								return false;
							}
							break;

						default:
							reader.Skip();
							break;
					}
				}
				else
				{
					// The first node that is not a start element, normally the closing tag, is
					// consumed and ends the loop.
					reader.Read();
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Write the limit's configuration params to an xml writer.
		/// </summary>
		/// <remarks>
		/// <para>This method is provided for extensibility.</para>
		/// </remarks>
		/// <param name="writer">XmlWriter.</param>
		protected override bool WriteToXml(System.Xml.XmlWriter writer, LicenseXml signing)
		{
			foreach (IPRange range in this._ranges)
			{
				// A range with an unset end fails the write, after earlier ranges have already
				// been written.
				if (range.First == null || range.Last == null)
				{
					return false;
				}
				writer.WriteStartElement("Range");
				writer.WriteAttributeString("first", range.First.ToString());
				writer.WriteAttributeString("last", range.Last.ToString());
				writer.WriteEndElement();
			}
			return true;
		}
	}

	/// <summary>
	/// Represents an IP address range.
	/// </summary>
	/// <remarks>
	/// An IP address range is configured on an <see cref="IPAddressLimit"/> to restrict the IP addresses from which an application will run.
	/// </remarks>
	[Serializable]
	sealed class IPRange: IChange
	{
		public event LicenseEventHandler Changed;
		private void OnChanged(ComponentChangedArgs e)
		{
			if (Changed != null) Changed(this, e);
		}

		internal IPRangeCollection _collection;
		bool _isReadOnly;

		/// <summary>
		/// Constructs a new IPRange instance.
		/// </summary>
		/// <remarks>
		/// This IPRange instance can be configured by setting its <see cref="IPRange.First"/> and <see cref="IPRange.Last"/> properties.
		/// </remarks>
		public IPRange()
		{
		}

		/// <summary>
		/// Constructs a new IPRange instance using the provided IP address range.
		/// </summary>
		/// <remarks>
		/// The two <paramref name="first"/> and <paramref name="last"/> parameters do not have to be provided in order.
		/// If the <paramref name="first"/> parameter is greater than the <paramref name="last"/> parameter, the two parameters
		/// will be swapped.
		/// </remarks>
		/// <param name="first">IP Address that is the first address in the range.</param>
		/// <param name="last">IP address that is the last address in the range.</param>
		public IPRange(System.Net.IPAddress first, System.Net.IPAddress last)
		{
			ArgumentGuard.NotNull(first, "first");
			ArgumentGuard.NotNull(last, "last");
			if (first.AddressFamily != last.AddressFamily)
			{
				throw new SecureLicenseException("E_IPMustBeSameFamily");
			}

			// The None sentinels are refused as either end.
			if (first == System.Net.IPAddress.None || first == System.Net.IPAddress.IPv6None ||
				last == System.Net.IPAddress.None || last == System.Net.IPAddress.IPv6None)
			{
				throw new SecureLicenseException("E_InvalidIPRange");
			}

			if (IPAddressLimit.CompareAddresses(first, last) > 0)
			{
				this._first = last;
				this._last = first;
			}
			else
			{
				this._first = first;
				this._last = last;
			}
		}

		System.Net.IPAddress _first;
		/// <summary>
		/// Get or set the first IP address in the range.
		/// </summary>
		/// <remarks>
		/// <para>If this property is not set, the property will return null.</para>
		/// <para>Setting this property when <see cref="IPRange._collection"/> is read-only will cause an exception to be thrown.</para>
		/// </remarks>
		/// <exception cref="SecureLicenseException">If this property is set while the <see cref="IPRange._collection"/> is read-only.</exception>
		public System.Net.IPAddress First
		{
			get 
			{
				return _first;
			}
			set
			{
				this.CheckReadOnly();
				if (this._collection != null && this._collection.IsReadOnly)
				{
					throw new SecureLicenseException("E_LicenseReadOnly");
				}
				if (value == System.Net.IPAddress.None || value == System.Net.IPAddress.IPv6None)
				{
					throw new SecureLicenseException("E_InvalidIPRange");
				}

				// This is a reference comparison, so assigning an equal but separate IPAddress
				// still raises Changed.
				if ((object)this._first != (object)value)
				{
					this._first = value;
					this.OnChanged(new ComponentChangedArgs("First", this));
				}
			}
		}

		System.Net.IPAddress _last;
		/// <summary>
		/// Get or set the last IP address in the range.
		/// </summary>
		/// <remarks>
		/// <para>If this property is not set, the property will return null.</para>
		/// </remarks>
		public System.Net.IPAddress Last
		{
			get 
			{
				return _last;
			}
			set
			{
				this.CheckReadOnly();
				if (value == System.Net.IPAddress.None || value == System.Net.IPAddress.IPv6None)
				{
					throw new SecureLicenseException("E_InvalidIPRange");
				}
				if ((object)this._last != (object)value)
				{
					this._last = value;
					this.OnChanged(new ComponentChangedArgs("Last", this));
				}
			}
		}

		/// <summary>
		/// Determines if the provided IP address falls within the range.
		/// </summary>
		/// <param name="ip">IP address to be tested against the configured range.</param>
		/// <returns>A value of true if the provided <paramref name="ip"/> address falls within 
		/// the configured range of <see cref="IPRange.First"/> and <see cref="IPRange.Last"/>.  
		/// Otherwise, returns false.</returns>
		public bool Contains(System.Net.IPAddress ip)
		{
			// The range includes both ends. Because family is compared first, an address of
			// another family always falls outside.
			return (IPAddressLimit.CompareAddresses(ip, this._first) >= 0 && IPAddressLimit.CompareAddresses(ip, this._last) <= 0);
		}

		/// <summary>
		/// Provides the String representation of the IP address range.
		/// </summary>
		/// <remarks>
		/// The string representation contains the configured <see cref="IPRange.First"/> address
		/// followed by a dash (-) followed by the configured <see cref="IPRange.Last"/> address.
		/// </remarks>
		/// <returns>String representation of the IP address range.</returns>
		public override string ToString()
		{
			if (this._first != null && _last != null)
			{
				return this._first.ToString() + " - " + this._last.ToString();
			}
			return base.ToString();
		}

		void IChange.MakeReadOnly()
		{
			// Once set, the flag is never cleared, so the First and Last setters throw from then
			// on.
			this._isReadOnly = true;
		}

		private void CheckReadOnly()
		{
			if (this._isReadOnly)
			{
				throw new SecureLicenseException("E_ReadOnlyObject", new object[] { "IPRange" });
			}
		}
	}
}
