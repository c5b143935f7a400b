using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Prirador.Licensing.Helpers
{
  /// <summary>
  /// This class contains set of methods for the Xml serializer
  /// </summary>
  public static class CustomXmlSerializer
  {
    #region "De/Serializer methods"

    /// <summary>
    /// Deserialize a Xml string to a custom Type
    /// </summary>
    /// <typeparam name="T">Type of result object</typeparam>
    /// <param name="input">string with Xml serialized object</param>
    /// <returns>Deserialized object</returns>
    internal static T FromXml<T>(string input)
    {
      // Covert back to an object type
      using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(input)))
      using (var reader = new StreamReader(ms, Encoding.UTF8))
      {
        // The XmlSerializer is built from typeof(T), so the XML root must match what T expects. A
        // mismatch makes Deserialize throw InvalidOperationException.
        var serlizerObj = new XmlSerializer(typeof(T));
        // Return back the object
        return (T)serlizerObj.Deserialize(reader);
      }
    }

    /// <summary>
    /// Serialize a object type to a Xml string
    /// </summary>
    /// <typeparam name="T">Type of input object</typeparam>
    /// <param name="obj">Input object for Xml serialization</param>
    /// <returns>Serialized in Xml object</returns>
    internal static string ToXml<T>(T obj)
    {
      // This stays empty only if serialization throws first, and then the exception escapes
      // anyway.
      var output = string.Empty;
      using (var ms = new MemoryStream())
      using (var writer = XmlWriter.Create(ms))
      {
        // This uses the runtime type rather than T, so a derived object serializes with its own
        // members. A null obj throws NullReferenceException here.
        var serlizerObj = new XmlSerializer(obj.GetType());
        serlizerObj.Serialize(writer, obj);
        // The buffer is read after Serialize and before the writer is disposed. Any output the
        // writer has not yet flushed to the stream is not included in this string.
        output = Encoding.UTF8.GetString(ms.ToArray());
      }

      return output;
    }

    #endregion
  }
}
