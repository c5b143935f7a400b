/*
 * Runs user-supplied C# or VB.NET statements, or a named static method in another assembly, as an
 * extra license check. InitProvider wraps the Validate and Granted script texts in static methods
 * of a generated type. EnsureCompiled compiles that type on first use, and Validate and Granted
 * call the methods by reflection with the context, this limit and its license. A result other than
 * Valid stops the check before the base class runs. When ShouldPreCompile is set, WriteToXml
 * embeds the compiled DLL as base64, and EnsureCompiled later reloads it from a file instead of
 * compiling again. Changing either script discards both the compiled type and the embedded bytes.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace DeployLX.Licensing.Limits
{
	/// <summary>Implements the Script template</summary>
	[Serializable]
	internal sealed class ScriptLimit : SuperFormLimit
	{
		/// <summary>
		/// Name/value data serialized under a Properties element; scripts can reach it through
		/// their Limit parameter.
		/// </summary>
		private LicenseValuesDictionary _properties = new LicenseValuesDictionary();
		
		/// <summary>
		/// Null means not compiled yet; typeof(object) is stored when there is nothing to compile,
		/// so EnsureCompiled returns early on later calls.
		/// </summary>
		private Type _compiledScript;
		/// <summary>
		/// Base64 of the compiled DLL, read from or written to the Compiled XML element.
		/// </summary>
		private string _precompiledSource;
		/// <summary>
		/// Cached by Validate and Granted for invoke:: scripts, so FindInvoke resolves each method
		/// only once.
		/// </summary>
		private System.Reflection.MethodInfo _validateInvoke, _grantedInvoke;
		
		private string _language;
		private string _validateScript;
		private string _grantedScript;
		private bool _shouldPreCompile;

		public ScriptLimit()
		{
			// Relays collection edits as a child change named Properties, so they are reported
			// like the limit's own property changes.
			_properties.Changed += new LicenseStatusHandler(OnPropertiesChanged);
		}
		
		private void OnPropertiesChanged(object sender, CollectionChangeArgs e)
		{
			RaiseChildChanged(sender, "Properties", e);
		}
		
		/// <summary>Gets or sets the language the validation and granted scripts are written in</summary>
		public string Language
		{
			get
			{
				return _language;
			}
			set
			{
				EnsureWritable();
				if (_language != value)
				{
					// Compared upper-cased, so "c#" and "vb.net" are accepted; null clears the
					// language and InitProvider then uses C#. This list must match InitProvider's
					// switch.
					switch (value != null ? value.ToUpper() : null)
					{
						case null:
						case "CS":
						case "C#":
						case "CSHARP":
						case "VB":
						case "VB.NET":
						case "VISUAL BASIC":
							break;
						default:
							throw new SecureLicenseException("E_InvalidScriptLanguage");
					}
					_language = value;
					RaisePropertyChanged("Language");
				}
			}
		}
		
		public string ValidateScript
		{
			get
			{
				return _validateScript;
			}
			set
			{
				EnsureWritable();
				if (_validateScript != value)
				{
					// Rejects a malformed invoke:: reference when it is set rather than when the
					// check first runs.
					CheckInvokeSignature(value);
					_validateScript = value;
					RaisePropertyChanged("ValidateScript");
					// Dropping both caches makes the next check compile the new text and the next
					// full write embed fresh bytes.
					_precompiledSource = null;
					_compiledScript = null;
				}
			}
		}
		
		private void CheckInvokeSignature(string value)
		{
			// An invoke:: value must have a comma and a dot before it, as in
			// invoke::Ns.Type.Method,Assembly; only this shape is checked here, and FindInvoke
			// looks up the type and method later.
			if (value != null && value.StartsWith("invoke::"))
			{
				int comma = value.IndexOf(',');
				if (comma == -1)
					throw new SecureLicenseException("E_InvalidInvokeSignature");
				int dot = value.LastIndexOf('.', comma);
				if (dot == -1)
					throw new SecureLicenseException("E_InvalidInvokeSignature");
			}
		}
		
		public string GrantedScript
		{
			get
			{
				return _grantedScript;
			}
			set
			{
				EnsureWritable();
				if (_grantedScript != value)
				{
					CheckInvokeSignature(value);
					_grantedScript = value;
					RaisePropertyChanged("GrantedScript");
					_precompiledSource = null;
					_compiledScript = null;
				}
			}
		}
		
		public bool ShouldPreCompile
		{
			get
			{
				return _shouldPreCompile;
			}
			set
			{
				EnsureWritable();
				if (_shouldPreCompile != value)
				{
					_shouldPreCompile = value;
					RaisePropertyChanged("ShouldPreCompile");
				}
			}
		}
		
		public LicenseValuesDictionary Properties
		{
			get
			{
				return _properties;
			}
		}

		/// <summary>Returns the localized description of the template</summary>
		public override string Description
		{
			get
			{
				return LicenseLog.GetMessage("M_ScriptLimitDescription", new object[0]);
			}
		}

		/// <summary>Returns the English text "Script"</summary>
		public override string Name
		{
			get
			{
				return "Script";
			}
		}
		
		/// <summary>Compiles the script if it exists</summary>
		private void EnsureCompiled(bool forFinalPackage)
		{
			if (_compiledScript == null)
			{
				// Nothing needs compiling when each script is either absent or an invoke::
				// reference.
				if ((_validateScript == null || _validateScript.StartsWith("invoke::")) && (_grantedScript == null || _grantedScript.StartsWith("invoke::")))
				{
					_compiledScript = typeof(object);
					return;
				}
				// The embedded DLL is reused only at run time; a final-package build always
				// compiles from source.
				if (!forFinalPackage && _precompiledSource != null && _shouldPreCompile)
				{
					try
					{
						byte[] compiled = Convert.FromBase64String(_precompiledSource);
						string tempFile = null;
						// Tries up to four paths in order: a temp file name, the AppDomain dynamic
						// directory (skipped when unset), the common application data folder, then
						// a Temp folder beside the system folder. A failure moves on to the next
						// path, and the first successful write breaks out of the loop.
						for(int i = 0; i < 4; i++)
						{
							// try to save the DLL in the various locations necessary, fall back as necessary.
							try
							{
								switch(i)
								{
									case 0:
										tempFile = Path.GetTempFileName();
										break;
									case 1:
										if (AppDomain.CurrentDomain.DynamicDirectory == null)
											continue;
										tempFile = Path.Combine(AppDomain.CurrentDomain.DynamicDirectory, string.Format("SCRIPT_{0}.dll", LimitId));
										break;
									case 2:
										tempFile = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), string.Format("SCRIPT_{0}.dll", LimitId));
										break;
									case 3:
										tempFile = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.System), string.Format(@"..\Temp\SCRIPT_{0}.dll", LimitId));
										break;
								}
								
								FileStream stream = new FileStream(tempFile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
								try
								{
									stream.Write(compiled, 0, compiled.Length);
									stream.Flush();
									stream.Close();
								}
								finally
								{
									if (stream != null)
										((IDisposable)stream).Dispose();
								}
								break;
							}
							catch
							{
							}
						}
						// The name ends in _0 because the embedded DLL was built with
						// forFinalPackage true; for example LimitId 7 gives
						// DeployLX.Licensing.Limits.SCRIPT_7_0. GetType ignores case here and
						// returns null instead of throwing, and any exception falls through to
						// compiling.
						Assembly asm = System.Reflection.Assembly.LoadFile(tempFile);
						_compiledScript = asm.GetType(string.Format("{0}.SCRIPT_{1}_0", typeof(ScriptLimit).Namespace, LimitId), false, true);
						if (_compiledScript != null)
							return;
						System.IO.File.Delete(tempFile); // if we can't get it loaded, then no sense hanging on to it.
					}
					catch
					{
					}
				}
				// Run-time compiles append the tick count so that each in-memory type name is
				// distinct; the final-package build uses 0 so the reload above can find the type
				// by a fixed name.
				string typeName = string.Format("SCRIPT_{0}_{1}", LimitId, !forFinalPackage ? DateTime.Now.Ticks : 0);
				CodeCompileUnit compileUnit = new CodeCompileUnit();
				CodeDomProvider provider = InitProvider(compileUnit, typeName);

				System.CodeDom.Compiler.ICodeCompiler compiler = provider.CreateCompiler();
				// References this licensing assembly so the generated methods can use
				// SecureLicenseContext, ScriptLimit, SecureLicense and ValidationResult.
				CompilerParameters parms = new CompilerParameters(new string[] { "System.dll", "System.Windows.Forms.dll", typeof(ScriptLimit).Assembly.Location });
				// Only a pre-compiled final-package build goes to disk, because WriteToXml reads
				// the bytes back from the assembly's Location.
				parms.GenerateInMemory = !_shouldPreCompile || !forFinalPackage;
				parms.IncludeDebugInformation = false;
				CompilerResults results = compiler.CompileAssemblyFromDom(parms, compileUnit);
				// Each compiler error text goes on its own line of DetailedMessage.
				if (results.Errors.HasErrors)
				{
					SecureLicenseException er = new SecureLicenseException("E_CouldNotCompileScript");
					StringBuilder sb = new StringBuilder();
					foreach (CompilerError error in results.Errors)
					{
						sb.Append(error.ErrorText);
						sb.Append(Environment.NewLine);
					}
					er.DetailedMessage = sb.ToString();
					throw er;
				}
				// With throwOnError set, a missing type raises an exception instead of leaving
				// _compiledScript null.
				_compiledScript = results.CompiledAssembly.GetType(typeof(ScriptLimit).Namespace + '.' + typeName, true, true);
			}
		}

		private CodeDomProvider InitProvider(CodeCompileUnit ccu, string typeName)
		{
			CodeDomProvider provider = null;

			string lang = _language;
			if (lang == null || lang.Length == 0)
				lang = "CSHARP";
				
			switch(lang.ToUpper())
			{
				case "CSHARP":
				case "C#":
				case "CS":
					provider = new Microsoft.CSharp.CSharpCodeProvider();
					break;
				case "VB":
				case "VISUAL BASIC":
				case "VB.NET":
					provider = new Microsoft.VisualBasic.VBCodeProvider();
					break;
				default:
					throw new SecureLicenseException("E_InvalidScriptLanguage");
			}

			CodeNamespace cns = new CodeNamespace(typeof(ScriptLimit).Namespace);
			ccu.Namespaces.Add(cns);

			CodeTypeDeclaration ctd = new CodeTypeDeclaration(typeName);
			cns.Types.Add(ctd);

			// Each script body is inserted verbatim as the statements of a public static method
			// taking (Context, Limit, License) and returning ValidationResult, so the text must
			// return a ValidationResult in the chosen language.
			CodeMemberMethod cmm = null;
			if (_validateScript != null)
			{
				cmm = new CodeMemberMethod();
				cmm.Name = "Validate";
				cmm.Attributes = MemberAttributes.Public | MemberAttributes.Static;
				cmm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicenseContext), "Context"));
				cmm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
				cmm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
				cmm.Statements.Add(new CodeSnippetStatement(_validateScript));
				cmm.ReturnType = new CodeTypeReference(typeof(ValidationResult));
				ctd.Members.Add(cmm);
			}
			
			if (_grantedScript != null)
			{
				cmm = new CodeMemberMethod();
				cmm.Name = "Granted";
				cmm.Attributes = MemberAttributes.Public | MemberAttributes.Static;
				cmm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicenseContext), "Context"));
				cmm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(ScriptLimit), "Limit"));
				cmm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(SecureLicense), "License"));
				cmm.Statements.Add(new CodeSnippetStatement(_grantedScript));
				cmm.ReturnType = new CodeTypeReference(typeof(ValidationResult));
				ctd.Members.Add(cmm);
			}

			return provider;
		}
		
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (_validateScript != null)
			{
				EnsureCompiled(false);

				ValidationResult vr;
				// An invoke:: script calls the external static method with the same three
				// arguments a compiled script receives.
				if (_validateScript.StartsWith("invoke::"))
				{
					if (_validateInvoke == null)
						_validateInvoke = FindInvoke(_validateScript);
					vr = (ValidationResult)_validateInvoke.Invoke(null, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new object[] { context, this, this.License }, null);
				}
				else
				{
					System.Reflection.MethodInfo mi = _compiledScript.GetMethod("Validate");
					vr = (ValidationResult)mi.Invoke(null, new object[] { context, this, this.License });
				}
				// Any result other than Valid is returned at once, and the base checks are
				// skipped.
				if (vr != ValidationResult.Valid)
					return vr;
			}
			return base.Validate (context);
		}
		
		/// <summary>
		/// Example: for invoke::Sample.Tools.Checker.Run,SampleLib, the last dot before the comma
		/// separates Checker from Run. The text after the 8-character prefix up to that dot, joined
		/// with the assembly part, gives Sample.Tools.Checker,SampleLib. Run is then looked up as a
		/// public static method, ignoring case.
		/// </summary>
		private static System.Reflection.MethodInfo FindInvoke(string stmt)
		{
			Type type;

			int comma = stmt.IndexOf(',');
			int dot = stmt.LastIndexOf('.', comma);
			type = AssemblyFingerprint.GetType(stmt.Substring(8, dot - 8) + "," + stmt.Substring(comma + 1), true);
			
			string memberName = stmt.Substring(dot + 1, comma - dot - 1);
			System.Reflection.MethodInfo mi = type.GetMethod(memberName, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
			if (mi == null)
				throw new SecureLicenseException("E_InvalidInvokeSignature");
			return mi;
		}

		public override ValidationResult Granted(SecureLicenseContext context)
		{
			if (_grantedScript != null)
			{
				EnsureCompiled(false);

				ValidationResult vr;
				// Same flow as Validate, using the Granted script and its own cached MethodInfo.
				if (_grantedScript.StartsWith("invoke::"))
				{
					if (_grantedInvoke == null)
						_grantedInvoke = FindInvoke(_grantedScript);
					vr = (ValidationResult)_grantedInvoke.Invoke(null, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new object[] { context, this, this.License }, null);
				}
				else
				{
					System.Reflection.MethodInfo mi = _compiledScript.GetMethod("Granted");
					vr = (ValidationResult)mi.Invoke(null, new object[] { context, this, this.License });
				}
				if (vr != ValidationResult.Valid)
					return vr;
			}
			return base.Validate (context);
		}
		
		/// <summary>Reads the template values from the XML</summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Attributes are read while the reader still sits on the start element, before any
			// Read moves it.
			_validateScript = null;
			_grantedScript = null;
			_properties.Clear();
			_compiledScript = null;
			
			_shouldPreCompile = reader.GetAttribute("shouldPreCompile") == "true";
			_language = reader.GetAttribute("language");
			
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read(); // move to first child element
			while(!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					// Validate, Granted and Compiled hold text or CDATA: the code steps inside,
					// reads the text, then steps past the end tag. Any other element advances the
					// reader by one node only.
					switch(reader.Name)
					{
						case "Validate":
							reader.Read();
							_validateScript = reader.ReadString();
							reader.Read();
							continue;
						case "Granted":
							reader.Read();
							_grantedScript = reader.ReadString();
							reader.Read();
							continue;
						case "Properties":
							_properties.ReadXml(reader);
							continue;
						case "Limit":
							if (!ReadChildLimit(reader))
								return false;
							continue;
						case "Compiled":
							reader.Read();
							_precompiledSource = reader.ReadString();
							reader.Read();
							continue;
					}
					reader.Read();
				}
				else
				{
					// An end tag closes this limit's element, so it is consumed and reading stops.
					reader.Read();
					break;
				}
			}
			return true;
		}
		
		protected override bool WriteToXml(XmlWriter writer, LicenseXml signing)
		{
			// Attributes must be written before any child element.
			if (_language != null)
				writer.WriteAttributeString("language", _language);
			if (_shouldPreCompile)
				writer.WriteAttributeString("shouldPreCompile", "true");
			
			if (_validateScript != null)
			{
				writer.WriteStartElement("Validate");
				writer.WriteCData(_validateScript);
				writer.WriteEndElement();
			}
			
			if (_grantedScript != null)
			{
				writer.WriteStartElement("Granted");
				writer.WriteCData(_grantedScript);
				writer.WriteEndElement();
			}
			
			if (_properties.Count > 0)
			{
				_properties.WriteXml(writer, "Properties");
			}
			
			if (_shouldPreCompile)
			{
				// The DLL is built and captured only for a LicenseXml.Full write with no cached
				// bytes; otherwise the cached base64 is used, and an empty Compiled element is
				// written if there is none.
				if (_precompiledSource == null && signing == LicenseXml.Full)
				{
					EnsureCompiled(true);
					// Reads the whole on-disk assembly produced by EnsureCompiled(true).
					using(FileStream fs = new FileStream(_compiledScript.Assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						byte[] data = new byte[fs.Length];
						fs.Read(data, 0, data.Length);
						_precompiledSource = Convert.ToBase64String(data);
					}
				}
				writer.WriteStartElement("Compiled");
				writer.WriteString(_precompiledSource);
				writer.WriteEndElement();
			}
			return true;
		}
	}
}
