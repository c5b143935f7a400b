/*
 * Passes when any child limit passes, and records in License.MetaValues which child passed so that
 * child is tried first on the next check. Validate and Granted share InternalValidate, which
 * differs only in calling each child's Validate or Granted.
 */
using System;
using System.Collections;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	[Serializable()]
    internal class OrLimit : Limit
    {
		private bool _checkLastValidFirst = true;

		// Constructors/Destructors

		public OrLimit() : base()
		{
		}

		#region Implementation of Limit Abstract Members

		public override string Description
		{
			get { return LicenseLog.GetMessage("M_OrLimitDescription"); }
		}

		public override string Name
		{
			get
			{
				return "Or";
			}
		}

		#endregion

		// Public Properties

		public bool CheckLastValidFirst
		{
			get { return _checkLastValidFirst; }
			set
			{
				EnsureWritable();
				if (_checkLastValidFirst != value) 
				{
					_checkLastValidFirst = value;
					RaisePropertyChanged("CheckLastValidFirst");
				}
			}
		}

        public override ValidationResult Granted(SecureLicenseContext context)
        {
            return InternalValidate(context, true);
        }

        private ValidationResult InternalValidate(SecureLicenseContext context, bool granted) 
		{
			// The key is QualifiedLimitId plus .Last. A saved child with any result but Invalid
			// ends the search; if it is Invalid, all children, it included, are tried again below.
			string key = this.QualifiedLimitId + ".Last";
			string savedId = License.MetaValues[key];
			if (savedId != null) 
			{
				Limit limit = Limits.GetLimitById(savedId);
				if (limit != null) 
				{
					ValidationResult result = granted ? limit.Granted(context) : limit.Validate(context);
					if (result != ValidationResult.Invalid) 
						return result;
				}
			}
			ArrayList inProgressLimits = new ArrayList();
			ArrayList otherLimits = new ArrayList();
			PeekResult status;
			ValidationResult result2, result3, result4, result5;
			// Children are peeked in list order. Those peeked as anything but Unknown, Invalid or
			// InProgress are checked at once, and a pass returns before later children are peeked;
			// InProgress children come next, then Unknown and Invalid. Example: A Invalid, B
			// InProgress, C Valid are checked C, B, A.
			foreach (Limit limit in Limits) 
			{
				if (limit.License == null) limit.License = this.License;
				status = limit.Peek(context);
				switch (status) 
				{
					case PeekResult.Unknown:
					case PeekResult.Invalid:
					{
						otherLimits.Add(limit);
						break;
					}
					case PeekResult.InProgress:
					{
						inProgressLimits.Add(limit);
						break;
					}
					default:
					{
						result2 = granted ? limit.Granted(context) : limit.Validate(context);
						if (result2 != ValidationResult.Invalid) 
						{
							// MetaValues is written only when the passing child differs from the
							// saved one.
							if (limit.LimitId != savedId) 
								License.MetaValues[key] = limit.LimitId;
							return result2;
						}
						break;
					}
				}
			}
			foreach (Limit limit in inProgressLimits) 
			{
				result3 = granted ? limit.Granted(context) : limit.Validate(context);
				if (result3 != ValidationResult.Invalid) 
				{
					if (limit.LimitId != savedId) 
						License.MetaValues[key] = limit.LimitId;
					return result3;
				}
			}
			foreach (Limit limit in otherLimits) 
			{
				result4 = granted ? limit.Granted(context) : limit.Validate(context);
				if (result4 != ValidationResult.Invalid) 
				{
					if (limit.LimitId != savedId) 
						License.MetaValues[key] = limit.LimitId;
					return result4;
				}
			}
			result5 = context.RaiseMessage("E_NoValidChildLimits", this);
			return result5;
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			return InternalValidate(context, false);
		}

        /// <summary>
        /// Returns Valid as soon as a child peeks Valid, otherwise the highest status seen starting
        /// from Unknown; with no children the limit peeks Valid.
        /// </summary>
        public override PeekResult Peek(SecureLicenseContext context)
        {
            if (!HasLimits) return PeekResult.Valid;
            PeekResult result = PeekResult.Unknown;
            PeekResult ret;
            foreach (Limit limit in Limits)
            {
                ret = limit.Peek(context);
                if (ret > result)
                    result = ret;
                if (ret == PeekResult.Valid)
                    return ret;
            }
            return result;
        }


		protected override bool ReadFromXml(XmlReader reader)
		{
			// Any value other than false, a missing attribute included, turns the option on,
			// matching WriteToXml, which writes the attribute only when it is off.
			_checkLastValidFirst = reader.GetAttribute("checkLastValidFirst") != "false";
			return this.ReadChildren(reader);
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			if (!this._checkLastValidFirst) 
				writer.WriteAttributeString("checkLastValidFirst", "false");
			return true;
		}
	}

}
