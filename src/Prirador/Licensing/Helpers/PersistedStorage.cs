/*
 * Stores string properties in the property bag of a SharePoint persisted object and saves each
 * change with Update. It also has a pair of helpers that encrypt strings to Base64 text and
 * decrypt them back. Reads return an empty string, not null, for an absent key. Encrypt and
 * Decrypt use the same fixed key and IV with the default symmetric algorithm, so Decrypt reverses
 * Encrypt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.Administration;

using System.IO;
using System.Security.Cryptography;
using Microsoft.SharePoint;

namespace Prirador.Licensing.Helpers
{
    public static class PersistedStorage
    {


        internal static void SetProperty(SPPersistedUpgradableObject obj, string sKey, string sValue)
        {
            bool curUnsafeUpdates = false;
            try
            {
                // Inside a request context, the current web's AllowUnsafeUpdates is switched on so
                // the save is allowed, and the finally block switches it off again. Without a
                // context, the flag is not touched.
                if (SPContext.Current != null)
                {
                    curUnsafeUpdates = true;
                    SPContext.Current.Web.AllowUnsafeUpdates = true;
                }
                if (obj.Properties.ContainsKey(sKey))
                    obj.Properties[sKey] = sValue;
                else
                    obj.Properties.Add(sKey, sValue);

                obj.Update();
            }
            catch (Exception e)
            {
                // On failure the key is dropped from the in-memory bag, whether it was new or held
                // an overwritten value. The error is then logged and rethrown.
                obj.Properties.Remove(sKey);
                PriradorTraceProvider.LogTrace("VLM: CreateOrUpdateProperty failed " + e.Message);
                throw e;
            }
            finally
            {
                if (curUnsafeUpdates)
                    SPContext.Current.Web.AllowUnsafeUpdates = false;
            }
        }

        internal static void RemoveProperty(SPPersistedUpgradableObject obj, string sKey)
        {
            if (obj.Properties.ContainsKey(sKey))
                obj.Properties.Remove(sKey);

            // Update runs even when the key was absent.
            obj.Update();
        }

        internal static bool HasProperty(SPPersistedUpgradableObject obj, string sKey)
        {
            bool result = false;
            if (obj.Properties.ContainsKey(sKey))
            {
                result = true;
            }
            return result;
        }
        internal static string GetProperty(SPPersistedUpgradableObject obj, string sKey)
        {
            string result = string.Empty;
            if (obj.Properties.ContainsKey(sKey))
            {
                // The stored object is turned into text with ToString.
                result = obj.Properties[sKey].ToString();
            }
            return result;
        }

        //Security
        internal static string Encrypt(string stringToEncrypt)
        {
            byte[] toEncryptedArray = Encoding.UTF8.GetBytes(stringToEncrypt);
            SymmetricAlgorithm rDel = SymmetricAlgorithm.Create();
            MemoryStream memoryStream = new MemoryStream();
            byte[] rgbIV = Encoding.ASCII.GetBytes("YOUR-IV-16-CHARS");
            byte[] key = Encoding.ASCII.GetBytes("YOUR-ENCRYPTION-KEY-32-CHARACTER");
            CryptoStream cryptoStream = new CryptoStream(memoryStream,
              rDel.CreateEncryptor(key, rgbIV), CryptoStreamMode.Write);
            // Closing the CryptoStream flushes the final padded block into the memory stream, so
            // ToArray must come after Close.
            cryptoStream.Write(toEncryptedArray, 0, toEncryptedArray.Length);
            cryptoStream.Close();
            return Convert.ToBase64String(memoryStream.ToArray());
        }

        internal static string Decrypt(string stringToDecrypt)
        {
            // The input must be Base64 text as produced by Encrypt, and other text throws
            // FormatException. Data that does not decrypt with this key fails when Close processes
            // the padding.
            byte[] inputByteArray = Convert.FromBase64String(stringToDecrypt);
            MemoryStream memoryStream = new MemoryStream();
            SymmetricAlgorithm rDel = SymmetricAlgorithm.Create();
            byte[] rgbIV = Encoding.ASCII.GetBytes("YOUR-IV-16-CHARS");
            byte[] key = Encoding.ASCII.GetBytes("YOUR-ENCRYPTION-KEY-32-CHARACTER");
            CryptoStream cryptoStream = new CryptoStream(memoryStream,
              rDel.CreateDecryptor(key, rgbIV), CryptoStreamMode.Write);
            cryptoStream.Write(inputByteArray, 0, inputByteArray.Length);
            cryptoStream.Close();
            return Encoding.UTF8.GetString(memoryStream.ToArray());
        }

    }
}
