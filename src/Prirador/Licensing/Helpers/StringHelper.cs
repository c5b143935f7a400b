/*
 * Helpers that split comma-separated text and that turn licensing exceptions into one message
 * string.
 */
using System;


namespace Prirador.Licensing.Helpers
{
    public class StringHelper
    {
        internal static string GetTextAfterComma(string str)
        {
            // With no comma, IndexOf gives -1, so the whole string is returned. For example,
            // "a,b,c" gives "b,c" and "abc" gives "abc", while "abc," throws because nothing
            // follows the comma.
            int indOf = str.IndexOf(',');
            string msg = str.Substring(indOf + 1);
            if (!string.IsNullOrEmpty(msg))
                return msg;
            else
                throw new Exception();
        }

        internal static string GetFirstPart(string str)
        {
            // Returns the text before the first comma; for example, "a,b" gives "a". Text that is
            // empty or starts with a comma throws.
            string[] args = str.Split(new char[] { ',' });
            if (!string.IsNullOrEmpty(args[0]))
                return args[0];
            else
                throw new Exception();
        }

        internal static string FormatErrorDetails(Exception ex)
        {
            string retString = string.Empty;
            if (ex == null) return retString;
            // Without an inner exception the outer message is used. When the inner exception is
            // not a NoLicenseException, its own message is used instead.
            if (ex.InnerException == null) return ex.Message;
            DeployLX.Licensing.Limits.NoLicenseException nle = ex.InnerException as DeployLX.Licensing.Limits.NoLicenseException;
            if (nle == null)
            {
                if (ex.InnerException != null)
                    return ex.InnerException.Message;
                else
                    return ex.Message;
            }
            // Each validation record adds its message, then the messages of its non-null
            // sub-records after ": ". Each record ends with an HTML line-break tag, so the result
            // reads as HTML.
            foreach (DeployLX.Licensing.Limits.ValidationRecord item in nle.Records)
            {
                retString += item.Message + " ";
                if (item.SubRecords.Count > 0)
                {
                    retString += ": ";
                    foreach (DeployLX.Licensing.Limits.ValidationRecord subItem in item.SubRecords)
                    {
                        if (subItem == null) continue;
                        retString += subItem.Message + " ";
                    }
                    retString += "</br>";
                }
                else retString += "</br>";
            }
            return retString;
        }

    }
}
