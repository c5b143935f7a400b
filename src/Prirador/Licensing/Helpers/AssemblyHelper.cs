/*
 * Reads the title of the assembly that contains this code from its AssemblyTitleAttribute,
 * ignoring inherited attributes. The result is null unless exactly one such attribute is found.
 */
using System.Reflection;

namespace Prirador.Licensing.Helpers
{
    public static class AssemblyHelper
    {
        internal static string GetTitle()
        {
            string assemblyName = null;
            Assembly assembly = Assembly.GetExecutingAssembly();
            object[] attributes = assembly.GetCustomAttributes(
                typeof(AssemblyTitleAttribute), false);
            if (attributes.Length == 1)
            {
                assemblyName = ((AssemblyTitleAttribute)attributes[0]).Title;
            }
            return assemblyName;
        }
    }
}
