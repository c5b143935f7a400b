using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using DeployLX.Licensing.Limits;
using Prirador.Licensing.Helpers;

namespace Prirador.Licensing
{
  /// <summary>
  /// Provides the static method about license status
  /// </summary>
  public static class ProductManager
  {
    #region Constants

    /// <summary>
    /// Key name of Serial number in dictionary
    /// </summary>
    private const string LicenseSerialKey = "sn";

    /// <summary>
    /// Key name of machine code number in dictionary
    /// </summary>
    private const string MachineCodeKey = "mc";

    /// <summary>
    /// Key name of user name in dictionary
    /// </summary>
    private const string NameKey = "name";
    /// <summary>
    /// Key name of organization name in dictionary
    /// </summary>
    private const string OrganizationKey = "organization";
    /// <summary>
    /// Key name of email in dictionary
    /// </summary>
    private const string EmailKey = "email";
    /// <summary>
    /// Key name of prefix in dictionary
    /// </summary>
    private const string PrefixKey = "prefix";

    #endregion

    #region "Helpers"
    /// <summary>
    /// Find license in file by Issuer
    /// </summary>
    /// <param name="licFile">License file content in Xml</param>
    /// <param name="typeName">All typos that associate with Licensed product</param>
    /// <returns>List with license Activation data</returns>
    private static List<string> GetLicenseInfoFromLicFileByIssuer(string licFile, string typeName)
    {
      // The context is built even when typeName matches no type, in which case the type handed to
      // it is null.
      var licenseContext = GetLicenseContextByTypeName(typeName);

      var licFileObj = new LicenseFile();
      // The licFile argument must be license XML; malformed input makes LoadXml throw.
      licFileObj.LoadXml(licFile);

      // Only the first license with a non-empty Prefix is used, and later ones are ignored.
      foreach (SecureLicense license in licFileObj.Licenses)
      {
        DecryptLicenseObject(license, licenseContext);
        if (!string.IsNullOrEmpty(license.Prefix))
        {
          // Callers index this list by position: 0 name, 1 organization, 2 prefix, 3 email, 4
          // issuer subject name. Keep that order.
          return new List<string>
            {
              license.Attributes[NameKey], 
              license.Attributes[OrganizationKey], 
              license.Prefix,
              license.Attributes[EmailKey],
              license.Issuer.SubjectName
            };
        }
      }

      // Null is returned when no license has a prefix. Callers that index the result will then
      // throw.
      return null;
    }

    /// <summary>
    /// Get license context using type name
    /// </summary>
    /// <param name="typeName">All typos that associate with Licensed product</param>
    /// <returns>License context</returns>
    private static SecureLicenseContext GetLicenseContextByTypeName(string typeName)
    {
      var assembly = Assembly.GetExecutingAssembly();
      // SingleOrDefault throws InvalidOperationException if two types in this assembly share the
      // name, and returns null if none does.
      var type = assembly.GetTypes().SingleOrDefault(m => m.Name == typeName);
      // The StackTrace skips one frame so that it starts at this method's caller.
      var licenseContext = new SecureLicenseContext(null, type, null, new LicenseSettings(),
          new StackTrace(1, false));
      return licenseContext;
    }

    /// <summary>
    /// Decrypt License
    /// </summary>
    /// <param name="obj">License object</param>
    /// <param name="licenseContext">Instance of helper license context</param>
    private static void DecryptLicenseObject(object obj, SecureLicenseContext licenseContext)
    {
      // Anything that is not a SecureLicense is left unchanged.
      if (!(obj is SecureLicense))
      {
        return;
      }

      var lic = obj as SecureLicense;
      // The key is set only when a session key exists and the check for design time and revocation
      // passes. Otherwise the license keeps its current key.
      if (licenseContext.sessionKey == null || !(ArgumentGuard.IsDesignTime() && lic.IsRevoked))
      {
        return;
      }

      byte[] staticKeyValue = null;

      try
      {
        using (var r = new RijndaelManaged())
        {
          //Do not change the IV = 16 bytes of 0
          r.IV = new byte[16];
          r.Key = licenseContext.sessionKey;
          // TransformFinalBlock throws CryptographicException if the session key or the padding of
          // firstKeyPart does not match.
          staticKeyValue = r.CreateDecryptor().TransformFinalBlock(licenseContext.firstKeyPart, 0, licenseContext.firstKeyPart.Length);
        }
          
        lic.SetEncryptionKey(staticKeyValue);
      }
      finally
      {
        // The decrypted key is wiped whether SetEncryptionKey succeeds or throws. It is null only
        // if decryption failed first.
        if (staticKeyValue != null)
        {
          Array.Clear(staticKeyValue, 0, staticKeyValue.Length);
        }
      }
    }

    /// <summary>
    /// Obtains a valid license for the specified type in  design-time context.
    /// </summary>
    /// <param name="activatorType">A Type that represents the type you want the license for.</param>
    /// <param name="serverId">Server identifier.</param>
    /// <returns>A <see cref="T:System.Object"/> that represents the license.</returns>
    private static object GetCurrentLicenseInfo(Type activatorType, string serverId)
    {
      if (activatorType == null)
      {
        throw new ArgumentNullException("activatorType");
      }

      if (string.IsNullOrEmpty(serverId))
      {
        throw new ArgumentNullException("serverID");
      }

      // Only demo permission and the server id are passed, with no logging.
      // GetCurrentAllLicenseInfo differs only by turning logging on.
      var options = new LicenseSettings
        {
          AllowDemo = true,
          ProxyAddress = serverId
        };

      // Validation failures are not caught here, so exceptions from the provider reach the caller.
      return SecureLicenseProvider.Validate(null, activatorType, options);
    }

    /// <summary>
    /// Obtains a valid license for the specified type in  run-time context.
    /// </summary>
    /// <param name="activatorType">A Type that represents the type you want the license for.</param>
    /// <param name="serverId">Server identifier.</param>
    /// <returns>A <see cref="T:System.Object"/> that represents the license.</returns>
    private static object GetCurrentAllLicenseInfo(Type activatorType, string serverId)
    {
      if (activatorType == null)
      {
        throw new ArgumentNullException("activatorType");
      }

      if (string.IsNullOrEmpty(serverId))
      {
        throw new ArgumentNullException("serverID");
      }

      var options = new LicenseSettings
      {
        EnableLogging = true,
        AllowDemo = true,
        ProxyAddress = serverId
      };

      return SecureLicenseProvider.Validate(null, activatorType, options);
    }

    /// <summary>
    /// Gets the target server license value.
    /// </summary>
    /// <param name="targetServer">The target server.</param>
    /// <returns>Decrypted license key in original state if exist.</returns>
    private static string GetTargetServerLicense(SPServer targetServer)
    {
      // The enterprise key overrides the normal storage key. ClearLicenseValue applies the same
      // rule, but decides it from the type name "ELicense" instead.
      var storKeyName = LicenseSettings2.GetProductTag();

      if (LicenseSettings2.IsEnterpriseLicensed())
      {
        storKeyName = "PriradorSoftwareEnterpriseLicense";
      }

      if (PersistedStorage.HasProperty(targetServer, storKeyName))
      {
        // The stored property is returned as text and handed to LoadXml as license file content.
        return targetServer.Properties[storKeyName].ToString();
      }

      throw new Exception("In target server license not exist");
    }
    
    /// <summary>
    /// Gets the SPServer object by specified server identifier.
    /// </summary>
    /// <param name="serverId">The server id.</param>
    /// <returns>SPServer instance by specified serverID</returns>
    private static SPServer GetSPServerObjById(string serverId)
    {
      SPServer result = null;
      // The whole server list is scanned, and if ids repeat the last match wins. The comparison
      // uses Guid.ToString(), which is lowercase and hyphenated, so other id formats never match.
      foreach (SPServer server in SPFarm.Local.Servers)
      {
        if (server.Id.ToString() == serverId)
        {
          result = server;
        }
      }

      if (result == null)
      {
        throw new Exception("Target server not found");
      }

      return result;
    }

    /// <summary>
    /// Clears the license.
    /// </summary>
    /// <param name="serverId">The server id.</param>
    /// <param name="activatorType">Type of the activator.</param>
    private static void ClearLicenseValue(string serverId, Type activatorType)
    {
      if (activatorType == null)
      {
        throw new ArgumentNullException("activatorType");
      }

      if (string.IsNullOrEmpty(serverId))
      {
        throw new ArgumentNullException("serverID");
      }

      // The type named "ELicense" maps to the enterprise storage key, and every other type maps to
      // the normal key.
      var storKeyName = string.Empty;
      if (activatorType.Name.Equals("ELicense"))
      {
        storKeyName = "PriradorSoftwareEnterpriseLicense";
      }
      else
      {
        storKeyName = LicenseSettings2.GetProductTag();
      }

      // GetSPServerObjById throws when the id is unknown, so nothing is removed in that case.
      PersistedStorage.RemoveProperty(GetSPServerObjById(serverId), storKeyName);
    }

    /// <summary>
    /// Renders the NoLicenseException exception as string.
    /// </summary>
    /// <param name="exceptionObject">License exception that should be rendered.</param>
    /// <returns>Rendered exception as an string.</returns>
    private static Exception RenderNoLicenseException(NoLicenseException exceptionObject)
    {
      var exceptMessage = new StringBuilder();
      foreach (ValidationRecord record in exceptionObject.Records)
      {
        // Contains checks the whole text built so far. A description already present, even as part
        // of a longer one, is skipped, so each text appears at most once.
        if (!exceptMessage.ToString().Contains(record.Message))
        {
          // Descriptions are joined with no separator.
          exceptMessage.Append(record.Message);
        }

        foreach (ValidationRecord subRecord in record.SubRecords)
        {
          if (!exceptMessage.ToString().Contains(subRecord.Message))
          {
            exceptMessage.Append(subRecord.Message);
          }
        }
      }

      return new Exception(exceptMessage.ToString());
    }

    /// <summary>
    /// Proceed license exceptions processing
    /// </summary>
    /// <param name="exceptionObject">Exception that should be processed</param>
    /// <returns>Return a processed exception</returns>
    private static Exception ProcessLicenseExceptions(Exception exceptionObject)
    {
      // The full exception, including the stack trace, is logged before it is reshaped for the
      // caller.
      PriradorTraceProvider.LogTrace(exceptionObject.ToString());

      // If exception contains the collection of validation records from DeployLX
      var noLicenseException = exceptionObject as NoLicenseException;
      if (noLicenseException != null)
      {
        // The DeployLX exception becomes a plain Exception that holds only the record
        // descriptions, and the original stack and type are lost.
        return RenderNoLicenseException(noLicenseException);
      }

      // Return the original exceptions
      return exceptionObject;
    }

    #endregion

    /// <summary>
    /// Getting the license status
    /// </summary>
    /// <param name="activatorType">Type of the activation.</param>
    /// <param name="serverID">Unique id of current SharePoint instance</param>
    /// <returns>Integer value where 0-Error or Exceptions, 1-Valid, 2-Invalid, 3-Trial period, 4-Grace period.</returns>
    public static int GetLicenseStatus(Type activatorType, string serverID)
    {
      if (activatorType == null)
      {
        throw new ArgumentNullException("activatorType");
      }

      if (string.IsNullOrEmpty(serverID))
      {
        throw new ArgumentNullException("serverID");
      }

      var options = new LicenseSettings
      {
        AllowDemo = true,
        ProxyAddress = serverID
      };

      SecureLicense license;
      try
      {
        // The result is cast with "as", so a non-SecureLicense result is treated like no license
        // and gives 0.
        license = SecureLicenseProvider.Validate(null, activatorType, options) as SecureLicense;
      }
      catch (Exception ex)
      {
        // Any validation failure is reported as status 0 rather than thrown. Only the message is
        // logged.
        PriradorTraceProvider.LogTrace(ex.Message);
        return 0;
      }

      if (license == null)
      {
        return 0;
      }

      var targetLicense = license;
      // Revocation is checked before validity, so a revoked license reports 2 even if it is also a
      // demo.
      if (targetLicense.IsRevoked)
      {
        return 2; // Revoked
      }

      // Being in the grace period is only considered for a license that is invalid and is a demo.
      // That case gives 4, and any other invalid demo gives 3.
      if (!targetLicense.Valid)
      {
        if (targetLicense.IsDemo)
        {
          if (targetLicense.IsInGracePeriod)
          {
            return 4; // GracePeriod
          }

          return 3;    // Demo valid
        }

        return 2;      // Other not valids
      }

      return 1;        // Valid 
    }

    /// <summary>
    /// Gets the license time limit value.
    /// </summary>
    /// <param name="activatorType">Type of the activator.</param>
    /// <param name="serverID">The SharePoint server identifier.</param>
    /// <returns>If license on trial period return valid to date otherwise - -1.</returns>
    public static int GetLicenseTimeLimit(Type activatorType, string serverID)
    {
      if (activatorType == null)
      {
        throw new ArgumentNullException("activatorType");
      }

      if (string.IsNullOrEmpty(serverID))
      {
        throw new ArgumentNullException("serverID");
      }

      // The result stays -1 when validation fails, when there is no license, or when the license
      // has no demo part.
      var result = -1;
      var options = new LicenseSettings
      {
        AllowDemo = true,
        ProxyAddress = serverID
      };

      SecureLicense license = null;
      try
      {
        license = SecureLicenseProvider.Validate(null, activatorType, options) as SecureLicense;
      }
      catch (Exception ex)
      {
        // The failure is only logged, and the method goes on with a null license and returns -1.
        PriradorTraceProvider.LogTrace(ex.Message);
      }

      if (license != null)
      {
        var demoLicense = license.GetDemoLicense();
        if (demoLicense != null)
        {
          // The cast truncates toward zero, so 2.9 days remaining gives 2, and 0.5 days gives 0.
          result = (int)demoLicense.RemainingTime.TotalDays;
        }
      }

      return result;
    }

    /// <summary>
    /// De-activate license on the current server
    /// </summary>
    /// <param name="activatorType">Type of the activation.</param>
    /// <param name="serverID">Unique id of SharePoint target instance</param>
    public static void Deactivate(Type activatorType, string serverID)
    {
      if (activatorType == null)
      {
        throw new ArgumentNullException("activatorType");
      }

      if (string.IsNullOrEmpty(serverID))
      {
        throw new ArgumentNullException("serverID");
      }

      // Exceptions from validation are not caught and reach the caller.
      var license = (SecureLicense)GetCurrentLicenseInfo(activatorType, serverID);

      if (license != null)
      {
        try
        {
          // The result is ignored and failures are only logged, so that activation is cleared in
          // any case.
          SecureLicenseProvider.TryValidate(license, null, activatorType, null);
        }
        catch (Exception ex)
        {
          PriradorTraceProvider.LogTrace("VLM: Deactivate failed " + ex.ToString());
        }

        // After a license is deactivated, the stored value is not cleared; that happens only when
        // no license was returned.
        license.Activator.SetActivation(false, true);
        return;
      }

      ClearLicenseValue(serverID, activatorType);
    }

    /// <summary>
    /// Reqister license on the current server
    /// </summary>
    /// <param name="activatorType">Type of the activation.</param>
    /// <param name="inputInfo">The inputInfo.</param>
    /// <param name="serverID">Unique id of current SharePoint instance</param>
    /// <returns>Completion result of the request.</returns>
    public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
    {
      if (activatorType == null)
      {
        throw new ArgumentNullException("activatorType");
      }

      if (inputInfo == null)
      {
        throw new ArgumentNullException("inputInfo");
      }

      if (string.IsNullOrEmpty(serverID))
      {
        throw new ArgumentNullException("serverID");
      }

      var options = new LicenseSettings
      {
        ProxyAddress = serverID,
        ForceRefresh = true,
        AllowDemo = true
      };

      // Only the keys present in inputInfo are copied. The serial number is passed under the
      // provider key "serialNumber", not "sn".
      if (inputInfo.ContainsKey(NameKey))
      {
        options.Values[NameKey] = inputInfo[NameKey];
      }

      if (inputInfo.ContainsKey(OrganizationKey))
      {
        options.Values[OrganizationKey] = inputInfo[OrganizationKey];
      }
      
      if (inputInfo.ContainsKey(LicenseSerialKey))
      {
        options.Values["serialNumber"] = inputInfo[LicenseSerialKey];
      }
      
      if (inputInfo.ContainsKey(EmailKey))
      {
        options.Values[EmailKey] = inputInfo[EmailKey];
      }

      try
      {
        // ForceRefresh makes validation run again instead of reusing a cached result. Success
        // means any non-null license.
        return SecureLicenseProvider.Validate(null, activatorType, options) != null;
      }
      catch (Exception ex)
      {
        // NoLicenseException turns into a plain Exception that lists the record descriptions, and
        // any other exception is rethrown as it came.
        throw ProcessLicenseExceptions(ex);
      }
    }

    /// <summary>
    /// Activates the by code.
    /// </summary>
    /// <param name="activatorType">Type of the activator.</param>
    /// <param name="activateCode">Activate code.</param>
    /// <param name="serverID">SharePoint server mechine identifier.</param>
    /// <returns>Result of activation</returns>
    public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
    {
      if (activatorType == null)
      {
        throw new ArgumentNullException("activatorType");
      }

      if (string.IsNullOrEmpty(activateCode))
      {
        throw new ArgumentNullException("activateCode");
      }

      if (string.IsNullOrEmpty(serverID))
      {
        throw new ArgumentNullException("serverID");
      }
      
      // The activation code is passed in the ServerUrl setting.
      var options = new LicenseSettings
      {
        ProxyAddress = serverID,
        ServerUrl = activateCode,
        AllowDemo = true
      };

      try
      {
        var license = SecureLicenseProvider.Validate(null, activatorType, options) as SecureLicense;
        // A null license or one that is already valid is turned into an "Activation failed"
        // exception, which then goes through ProcessLicenseExceptions.
        if (license == null || license.Valid)
        {
          throw new Exception("Activation failed");
        }
        
        return true;
      }
      catch (Exception ex)
      {
        throw ProcessLicenseExceptions(ex);
      }
    }

    /// <summary>
    /// Gets the licence activation info.
    /// </summary>
    /// <param name="serverID">The server id.</param>
    /// <param name="typeName">Name of the type.</param>
    /// <returns>Dictionary with licence activation info.</returns>
    public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
    {
      var resDict = new Dictionary<string, string>();
      var targetServer = GetSPServerObjById(serverID);
      // This throws when the server is unknown or when no license is stored on it.
      var licFile = GetTargetServerLicense(targetServer);
      
      // The list is null when no license in the file has a prefix, and then the indexing below
      // throws NullReferenceException.
      var resList = GetLicenseInfoFromLicFileByIssuer(licFile, typeName);

      // Each key takes the list entry at the same position, so "sn" receives entry 2 (the prefix)
      // and "prefix" receives entry 4 (the issuer subject name).
      resDict.Add("name", resList[0]);
      resDict.Add("organization", resList[1]);
      resDict.Add("sn", resList[2]);
      resDict.Add("email", resList[3]);
      resDict.Add("prefix", resList[4]);
      // The "mc" value is read from the target server's system profile, not taken from the license
      // file.
      resDict.Add("mc", 
        new SystemProfile(targetServer).SystemIdentifier);

      return resDict;
    }

    /// <summary>
    /// Gets the machine key.
    /// </summary>
    /// <param name="serverID">The server id.</param>
    /// <returns>Machine key of the Sharepoint server (serverID)</returns>
    public static string GetMachineKey(string serverID)
    {
      var targetServer = GetSPServerObjById(serverID);
      return new SystemProfile(targetServer).SystemIdentifier;
    }

    /// <summary>
    /// Activates the online.
    /// </summary>
    /// <param name="activatorType">Type of the activator.</param>
    /// <param name="serverID">The server id.</param>
    /// <returns>Result of activation</returns>
    public static bool ActivateOnline(Type activatorType, string serverID)
    {
      if (activatorType == null)
      {
        throw new ArgumentNullException("activatorType");
      }

      if (string.IsNullOrEmpty(serverID))
      {
        throw new ArgumentNullException("serverID");
      }
      
      var options = new LicenseSettings
      {
        ProxyAddress = serverID,
        UseProxy = true,
        AllowDemo = true
      };

      try
      {
        var license = SecureLicenseProvider.Validate(null, activatorType, options) as SecureLicense;
        if (license == null || license.Valid)
        {
          throw new Exception("Activation failed");
        }
        
        return true;
      }
      catch (Exception ex)
      {
        throw ProcessLicenseExceptions(ex);
      }
    }

    /// <summary>
    /// Gets the license prefixes.
    /// </summary>
    /// <param name="typeName">Type Name</param>
    /// <returns>List with license prefixes string. In normal case should return only a one item otherwise will be exception</returns>
    public static List<string> GetLicensePrefixes(string typeName)
    {
      var licenseContext = GetLicenseContextByTypeName(typeName);
      var assembly = Assembly.GetExecutingAssembly();
      // The type is looked up again only to check for null; the lookup in
      // GetLicenseContextByTypeName has already run by this point.
      var type = assembly.GetTypes().SingleOrDefault(m => m.Name == typeName);

      if (type == null)
      {
        throw new NullReferenceException("GetLicensePrefixes: type null");
      }

      // This loads the license file tied to the type, not the copy stored on a server.
      var licFileObj = SecureLicenseProvider.LoadLicenseFile(type);
      var result = new List<string>();
      foreach (SecureLicense license in licFileObj.Licenses)
      {
        DecryptLicenseObject(license, licenseContext);
        // The list can hold several entries or none; one entry is expected.
        if (license.PrefixChecked)
        {
          result.Add(license.Issuer.SubjectName);
        }
      }

      return result;
    }

    /// <summary>
    /// Gets the product version.
    /// </summary>
    /// <returns>Return product version</returns>
    public static string GetProductVersion()
    {
      Assembly asm = Assembly.GetExecutingAssembly();
      // FileVersion comes from the file version resource, which can differ from the assembly
      // version.
      FileVersionInfo fasm = FileVersionInfo.GetVersionInfo(asm.Location);
      return fasm.FileVersion;
    }

    /// <summary>
    /// Gets wether the enterprise licenses are supported
    /// </summary>
    /// <returns>Return is enterprise license supported</returns>
    public static bool IsSupportEnterprise()
    {
      return true;
    }

    /// <summary>
    /// Gets whether the active license is an enterprise license.
    /// </summary>
    /// <param name="activatorType">Type of the activator.</param>
    /// <param name="serverID">SharePoint server identifier.</param>
    /// <returns>True if the enterprise license is used</returns>
    public static bool IsEnterpriseLicense(Type activatorType, string serverID)
    {
      // Both parameters are ignored, and the answer comes from LicenseSettings2 alone.
      return LicenseSettings2.IsEnterpriseLicensed();
    }

    /// <summary>
    /// Gets the name of the activated original license.
    /// </summary>
    /// <param name="activatorType">Type of the activator.</param>
    /// <param name="serverID">SharePoint server identifier.</param>
    /// <returns>Original name of active license</returns>
    public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
    {
      // Validation exceptions reach the caller. A null argument throws ArgumentNullException.
      var license = GetCurrentAllLicenseInfo(activatorType, serverID) as SecureLicense;

      if (license == null)
      {
        return string.Empty;
      }

      // A description is returned only for a license in grace or demo state; a fully valid license
      // gives an empty string.
      if (license.IsInGracePeriod || license.IsDemo)
      {
        return license.Description;
      }

      return string.Empty;
    }

    /// <summary>
    /// Deactivates the original.
    /// </summary>
    /// <param name="activatorType">Type of the activator.</param>
    /// <param name="serverID">SharePoint server identifier.</param>
    public static void DeactivateOriginal(Type activatorType, string serverID)
    {
      if (activatorType == null)
      {
        throw new ArgumentNullException("activatorType");
      }

      if (string.IsNullOrEmpty(serverID))
      {
        throw new ArgumentNullException("serverID");
      }

      // This matches Deactivate, except that the license is obtained with logging turned on.
      var license = (SecureLicense)GetCurrentAllLicenseInfo(activatorType, serverID);
      if (license != null)
      {
        try
        {
          SecureLicenseProvider.TryValidate(license, null, activatorType, null);
        }
        catch (Exception ex)
        {
          PriradorTraceProvider.LogTrace("VLM: DeactivateOriginal failed " + ex.ToString());
        }

        license.Activator.SetActivation(false, true);
        return;
      }

      ClearLicenseValue(serverID, activatorType);
    }
  }
}
