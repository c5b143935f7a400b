/*
 * Gives each test a fresh in-memory farm with one server, a Central Administration application on
 * port 8091 and a content application on port 8090. Parallel test runs are turned off because New
 * resets the SPFarm.Local that all tests share.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolleLia.Tests
{
    /// <summary>A new stand-in farm as the example host lays it out: one server, content and Central Administration.</summary>
    internal static class Farm
    {
        internal const string ContentUrl = "http://127.0.0.1:8090/";
        internal const string AdminUrl = "http://127.0.0.1:8091/";

        internal static SPWebApplication New()
        {
            SPFarm.Reset();
            SPFarm.Local.AddServer("server1");
            SPFarm.Local.AddAdministrationWebApplication(AdminUrl);
            return SPFarm.Local.AddWebApplication(ContentUrl);
        }

        /// <summary>
        /// Feature receiver arguments whose definition root is the test output directory, with a
        /// random feature id on the given parent.
        /// </summary>
        internal static SPFeatureReceiverProperties On(object parent) =>
            new SPFeatureReceiverProperties(new SPFeatureDefinition(AppDomain.CurrentDomain.BaseDirectory), new SPFeature(Guid.NewGuid(), parent));
    }
}
