/*
 * Builds a tree of validation messages: each ValidationRecord holds an error code, the text
 * LicenseLog resolves for it, an optional related object and exception, a severity and child
 * records, and ValidationRecordCollection holds and formats lists of them. On construction, a
 * top-level record may add one child with a longer "Detailed" text or the formatted exception
 * text, plus a grandchild for a SecureLicenseException's DetailedMessage. Severity can be derived
 * from the children. MakeReadOnly freezes a record and its whole subtree so that later setter
 * calls throw. FormatRecord and FormatAll turn the tree into tab-indented text, adding
 * related-object and exception details only when LicenseConfig.ShowErrors is set.
 */
using System;
using System.Text;
namespace DeployLX.Licensing.Limits
{
	[Serializable]
	internal sealed class ValidationRecord
	{
		/// <summary>
		/// Short form with no related object, no exception, NotSet severity and no message
		/// arguments.
		/// </summary>
		public ValidationRecord(string errorCode) : this(errorCode, null, null, ErrorSeverity.NotSet, new object[0])
		{
		}
		public ValidationRecord(string errorCode, object relatedObject,System.Exception exception, ErrorSeverity severity, params object[] args) : this(errorCode, relatedObject, exception, severity, false, args)
		{
		}
		private ValidationRecord(string errorCode, object relatedObject, System.Exception exception, ErrorSeverity severity, bool isSubRecord, params object[] args)
		{
			_subRecords = new ValidationRecordCollection();
			// A null code becomes "E_UnknownError", so ErrorCode is never null.
			if (errorCode==null)
			{
				errorCode = "E_UnknownError";
			}
			_errorCode = errorCode;
			_relatedObject = relatedObject;
			_exception = exception;
			// A record that carries an exception but no chosen severity counts as High; an
			// explicit severity, even Low, is kept.
			if (exception!=null && severity==ErrorSeverity.NotSet)
			{
				_severity = ErrorSeverity.High;
			}
			else
			{
				_severity = severity;
			}
			try
			{
				// If resolving the text throws, the error code itself becomes the message.
				_message = LicenseLog.GetMessage(errorCode, args);
			}
			catch
			{
				_message = errorCode;
			}
			// Any failure while building children is swallowed, so construction still succeeds
			// with whatever children were appended before it.
			try
			{
				//Avoid generating a record for each layer of exception
				if (!isSubRecord)
				{
					SecureLicenseException licenseException = exception as SecureLicenseException;
					// Looks up code + "Detailed", and a result equal to that key counts as no text
					// found. E.g. "E_Foo" with a known "E_FooDetailed" text gets a child with that
					// code. Otherwise, when there is an exception, the child's code is the
					// formatted exception text, unless that text equals the parent's code.
					if (!_errorCode.EndsWith("Detailed"))
					{
						string detailedText = LicenseLog.GetMessage(_errorCode + "Detailed", new object[0]);
						if (detailedText!=_errorCode+"Detailed")
						{
							SubRecords.Append(new ValidationRecord(_errorCode + "Detailed", relatedObject, exception, ErrorSeverity.NotSet, true, args));
						}
						else if (exception != null)
						{
							detailedText = ValidationRecord.GetExceptionText(exception);
							if (detailedText != errorCode)
							{
								SubRecords.Append(new ValidationRecord(detailedText, relatedObject, exception, ErrorSeverity.High, true, args));
							}
						}
					}
					else
					{
						if (exception != null)
						{
							string detailedText = ValidationRecord.GetExceptionText(exception);
							if (detailedText != errorCode)
							{
								SubRecords.Append(new ValidationRecord(detailedText, relatedObject, exception, ErrorSeverity.High, true, args));
							}
						}
					}
					// Attaches the DetailedMessage under the last child appended, at Low severity.
					if (licenseException != null && licenseException.DetailedMessage != null)
					{
						SubRecords[SubRecords.Count-1].SubRecords.Append(new ValidationRecord(licenseException.DetailedMessage, relatedObject, exception, ErrorSeverity.Low, true, args));
					}
				}
			}
			catch
			{
			}
		}
		private string _errorCode;
		public string ErrorCode
		{
			get
			{
				return _errorCode;
			}
		}
		private string _message;
		public string Message
		{
			get
			{
				return _message;
			}
		}
		private object _relatedObject;
		public object RelatedObject
		{
			get
			{
				return _relatedObject;
			}
			set
			{
				ThrowIfReadOnly();
				_relatedObject = value;
			}
		}
		private ErrorSeverity _severity;
		public ErrorSeverity Severity
		{
			get
			{
				// Derived means the highest severity among the children, found recursively and
				// compared by enum order; with no children it is NotSet.
				if (_severity==ErrorSeverity.Derived)
				{
					ErrorSeverity highest = ErrorSeverity.NotSet;
					ErrorSeverity current;
					foreach (ValidationRecord subRecord in _subRecords)
					{
						current = subRecord.Severity;
						if (current>highest)
						{
							highest = current;
						}
					}
					return highest;
				}
				return _severity;
			}
			set
			{
				ThrowIfReadOnly();
				_severity = value;
			}
		}
		private System.Exception _exception;
		public System.Exception Exception
		{
			get
			{
				return _exception;
			}
			set
			{
				ThrowIfReadOnly();
				_exception = value;
			}
		}
		private ValidationRecordCollection _subRecords;
		public ValidationRecordCollection SubRecords
		{
			get
			{
				return _subRecords;
			}
		}
		private bool _isReadOnly;
		public bool IsReadOnly
		{
			get
			{
				return _isReadOnly;
			}
		}
		public static string FormatExceptionMessage(System.Exception exception, SecureLicenseContext context)
		{
			if (exception == null)
			{
				return "";
			}
			try
			{
				if (context == null)
				{
					context = SecureLicenseProvider.CurrentValidationContext;
				}
				// For a SoapException the server-side text is cut out: the part after the last
				// "Exception: " (11 characters), up to the first newline, then after the last
				// "-->", trimmed. E.g. "...---> Some.Exception: Bad key\n at ..." yields "Bad
				// key".
				if (exception is System.Web.Services.Protocols.SoapException)
				{
					string message = exception.Message;
					if (message.IndexOf("Exception: ")>-1)
					{
						message = message.Substring(message.LastIndexOf("Exception: ")+11);
						int lineEnd = message.IndexOf('\n');
						if (lineEnd>-1)
						{
							message = message.Substring(0, lineEnd);
						}
					}
					if (message.IndexOf("-->")>-1)
					{
						message = message.Substring(message.LastIndexOf("-->")+3);
					}
					return message.Trim();
				}
				else if (context.LicenseConfig.ShowErrors)
				{
					// With ShowErrors on, the full exception text including the stack trace is
					// returned.
					return exception.ToString();
				}
				else if (exception.InnerException != null)
				{
					// Otherwise the messages of the exception and each inner exception are joined
					// from outer to inner, e.g. outer "A" and inner "B" give "A --> B".
					System.Text.StringBuilder builder = new StringBuilder(exception.Message.Length*3);
					System.Exception current;
					for (current=exception;current!=null;current=current.InnerException)
					{
						if (builder.Length>0)
						{
							builder.Append(" --> ");
						}
						builder.Append(current.Message);
					}
					return builder.ToString();
				}
				return exception.Message;
			}
			catch
			{
				// Any failure, such as having no current validation context to read ShowErrors
				// from, falls back to the plain Message.
				if (exception == null)
				{
					return "";
				}
				return exception.Message;
			}
		}
		public static string GetExceptionText(System.Exception exception)
		{
			return ValidationRecord.FormatExceptionMessage(exception, null);
		}
		public override string ToString()
		{
			return FormatRecord(null);
		}
		/// <summary>
		/// Starts with this record's own message and appends each child at depth 1; with no context
		/// given it uses the current validation context.
		/// </summary>
		public string FormatRecord(SecureLicenseContext context)
		{
			if (context == null)
			{
				context = SecureLicenseProvider.CurrentValidationContext;
			}
			System.Text.StringBuilder builder = new StringBuilder(255);
			builder.Append(_message);
			if (_subRecords.Count>0)
			{
				foreach (ValidationRecord subRecord in _subRecords)
				{
					AppendRecord(builder, subRecord, context, 1);
				}
			}
			return builder.ToString();
		}
		/// <summary>
		/// Recursive: each call starts a new line when the builder already has text, indents with
		/// one tab per depth level, writes the record's message and then recurses into its children
		/// at depth+1.
		/// </summary>
		internal void AppendRecord(System.Text.StringBuilder builder, ValidationRecord record, SecureLicenseContext context, int depth)
		{
			if (builder.Length>0)
			{
				builder.Append(Environment.NewLine);
			}
			builder.Append('\t', depth);
			builder.Append(record._message);
			// With ShowErrors on, adds Related Object and At lines from _relatedObject and an
			// Exception line from _exception, each indented and ending in a newline.
			if (context != null && context.LicenseConfig.ShowErrors)
			{
				builder.Append(Environment.NewLine);
				if (_relatedObject != null)
				{
					builder.Append('\t', depth);
					builder.Append("Related Object: ");
					builder.Append(_relatedObject.ToString());
					builder.Append(" [");
					builder.Append(_relatedObject.GetType().ToString());
					builder.Append("]");
					builder.Append(Environment.NewLine);
					// If the related object is located in an XML file, provide its location
					LicenseFile file = _relatedObject as LicenseFile;
					// A related object that is a SecureLicense contributes the location of its
					// FileSource.
					if (file == null)
					{
						if (_relatedObject is SecureLicense)
						{
							file = ((SecureLicense)_relatedObject).FileSource;
						}
					}
					if (file != null)
					{
						builder.Append('\t', depth);
						builder.Append("At: ");
						builder.Append(file.Location);
						builder.Append(Environment.NewLine);
					}
				}
				if (_exception != null)
				{
					builder.Append('\t', depth);
					builder.Append("Exception: ");
					builder.Append(_exception.ToString());
					builder.Append(Environment.NewLine);
				}
			}
			if (record._subRecords.Count>0)
			{
				foreach (ValidationRecord subRecord in record._subRecords)
				{
					AppendRecord(builder, subRecord, context, depth+1);
				}
			}
		}
		/// <summary>
		/// Depth-first: each child is frozen before the child collection itself, so after this call
		/// every setter in the subtree throws.
		/// </summary>
		public void MakeReadOnly()
		{
			_isReadOnly = true;
			foreach (ValidationRecord subRecord in _subRecords)
			{
				subRecord.MakeReadOnly();
			}
			_subRecords.MakeReadOnly();
		}
		/// <summary>
		/// Called by every setter; ErrorCode, Message and SubRecords have no setter to guard.
		/// </summary>
		internal void ThrowIfReadOnly()
		{
			if (_isReadOnly)
			{
				throw new SecureLicenseException("E_ReadOnlyObject", "ValidationRecord");
			}
		}
	}
	[Serializable]
	internal sealed class ValidationRecordCollection : WithEventsCollection
	{
	/// <summary>
	/// Initializes a new, empty instance of the ValidationRecordCollection class that is empty and has the default initial capacity.
	/// </summary>
		public ValidationRecordCollection() : base()
		{
		}
	/// <summary>
	/// Initializes a new instance of the ValidationRecordCollection class, containing elements copied from an array.
	/// </summary>
	/// <param name="records"> The array whose elements are copied to the new list.</param>
		public ValidationRecordCollection(params ValidationRecord[] records) : base()
		{
			AppendRange(records);
		}
		public ValidationRecord this[int index]
		{
			get
			{
				// An element that is not a ValidationRecord reads as null.
				return InnerList[index] as ValidationRecord;
			}
			set
			{
				InnerList[index] = value;
			}
		}
	/// <summary>
	/// Adds a record to the end of the collection and returns its index; 
	/// </summary>
	/// <param name="record"> A ValidationRecord to add to the collection.</param>
		public int Append(ValidationRecord record)
		{
			// Returns the index at which the record was stored.
			return InnerList.Add(record);
		}
	/// <summary>
	/// Creates a record from the arguments and adds it to the end of the collection; 
	/// </summary>
	/// <param name="errorCode"> An error code indicating the problem.</param>
	/// <param name="relatedObject">An object associated with the problem.</param>
	/// <param name="exception">An exception related to the problem.</param>
		public ValidationRecord AddNew(string errorCode, object relatedObject, System.Exception exception, ErrorSeverity severity, params object[] args)
		{
			// Every Add helper goes through the public constructor, so each new record may get its
			// automatic detailed child.
			ValidationRecord record = new ValidationRecord(errorCode, relatedObject, exception, severity, args);
			Append(record);
			return record;
		}
		public ValidationRecord AddWithRelated(string errorCode, object relatedObject, params object[] args)
		{
			return AddNew(errorCode, relatedObject, null, ErrorSeverity.NotSet, args);
		}
		public ValidationRecord AddSimple(string errorCode, params object[] args)
		{
			return AddNew(errorCode, null, null, ErrorSeverity.NotSet, args);
		}
		public ValidationRecord AddWithException(string errorCode, object relatedObject, System.Exception exception, params object[] args)
		{
			return AddNew(errorCode, relatedObject, exception, ErrorSeverity.NotSet, args);
		}
		/// <summary>
		/// A null array is ignored; null elements are appended as they are.
		/// </summary>
		public void AppendRange(ValidationRecord[] records)
		{
			if (records==null)
			{
				return;
			}
			foreach (ValidationRecord record in records)
			{
				Append(record);
			}
		}
	/// <summary>
	/// Adds the elements of a collection a the end of the collection; 
	/// </summary>
		public void AppendCollection(ValidationRecordCollection records)
		{
			if (records == null)
			{
				return;
			}
			foreach (ValidationRecord record in records)
			{
				Append(record);
			}
		}
		public void InsertAt(int index,ValidationRecord record)
		{
			InnerList.Insert(index,record);
		}
		public void RemoveRecord(ValidationRecord record)
		{
			InnerList.Remove(record);
		}
		public void CopyRecordsTo(ValidationRecord[] array,int index)
		{
			InnerList.CopyTo(array,index);
		}
		public int IndexOfRecord(ValidationRecord record)
		{
			return InnerList.IndexOf(record);
		}
		public bool ContainsRecord(ValidationRecord record)
		{
			return InnerList.Contains(record);
		}
		public override string ToString()
		{
			return FormatAll(null);
		}
		/// <summary>
		/// Each top-level record is written at depth 0; an empty collection gives "".
		/// </summary>
		public string FormatAll(SecureLicenseContext context)
		{
			if (context == null)
			{
				context = SecureLicenseProvider.CurrentValidationContext;
			}
			System.Text.StringBuilder builder = new StringBuilder(128*Count);
			for (int index = 0;index<Count;index+=1)
			{
				ValidationRecord record = this[index];
				record.AppendRecord(builder, record, context, 0);
				// Together with the newline AppendRecord writes first whenever the builder has
				// text, this leaves at least one blank line between consecutive top-level records.
				if (index<Count-1)
				{
					builder.Append(Environment.NewLine);
				}
			}
			return builder.ToString();
		}
	}
}
