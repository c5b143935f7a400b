/*
 * Orders Assembly objects for sorting by comparing, in turn, simple name, version, whether a key
 * pair is present, and code base, stopping at the first difference. Null sorts before any non-null
 * value, and two nulls compare equal.
 */
using System;
using System.Collections;
using System.Reflection;

namespace DeployLX.Licensing.Limits
{
    sealed class AssemblyComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            if (x == null)
            {
                if (y != null) return -1;
                else return 0;
            }
            if (y == null) return 1;
            if (Object.ReferenceEquals(x, y)) return 0;

            Assembly xAssembly = x as Assembly;
            Assembly yAssembly = y as Assembly;

            AssemblyName xName = xAssembly.GetName();
            AssemblyName yName = yAssembly.GetName();

            // Name comparison uses string.CompareTo, which is culture-sensitive. For example,
            // "Alpha" 1.0 and "Alpha" 2.0 tie here and are split by Version below, giving -1.
            int result = xName.Name.CompareTo(yName.Name);
            if (result != 0) return result;

            result = xName.Version.CompareTo(yName.Version);
            if (result != 0) return result;

            if (xName.KeyPair == null && yName.KeyPair != null) return -1;
            if (xName.KeyPair != null && yName.KeyPair == null) return 1;

            string xCodeBase = xName.CodeBase;
            string yCodeBase = yName.CodeBase;
            if (xCodeBase == null)
            {
                if (yCodeBase != null) return -1;
                else return 0;
            }
            if (yCodeBase == null) return 1;

            return xCodeBase.CompareTo(yCodeBase);
        }
    }
}
