/*
 * Reads and writes named string properties on the local SharePoint farm through PersistedStorage.
 * A missing property therefore reads as an empty string, and each write is saved at once with
 * Update.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public static class SPFarmUtility
    {
        #region Wrappers

        internal static string GetFarmProperty(string name)
        {
            SPFarm farm = SPFarm.Local;
            return PersistedStorage.GetProperty(farm, name);
        }

        internal static void SetFarmProperty(string name, string value)
        {
            SPFarm farm = SPFarm.Local;
            PersistedStorage.SetProperty(farm, name, value);
        }
        #endregion
    }
}
