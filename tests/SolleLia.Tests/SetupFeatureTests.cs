/*
 * Tests three feature receivers against the farm from Farm.New: product registration, the farm
 * feature that builds the SolleLia list, and the site collection feature that adds web.config
 * modules. Each install or activation runs twice to show that repeating it leaves a single result.
 * Uninstalling or deactivating must then undo only what the receiver added.
 */
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.EventHandlers.Features;
using Prirador.Licensing.Helpers;
using Prirador.Licensing.Registration;
using SolleLia.Features.SolleLiaFarm;
using SolleLia.Features.SolleLiaSiteCollection;
using Xunit;

namespace SolleLia.Tests
{
    public class SetupFeatureTests
    {
        [Fact]
        public void ProductRegistrationAddsSolleLiaOnceAndRemovesIt()
        {
            Farm.New();
            var receiver = new PriradorFeatureRegReceiver();
            var properties = Farm.On(SPFarm.Local);

            receiver.FeatureInstalled(properties);
            // A second install must not register the product twice; the registry still holds one
            // SolleLia entry.
            receiver.FeatureInstalled(properties);
            var products = new ProductRegistry().LoadProducts();
            Assert.Equal(new[] { "SolleLia" }, products.Select(p => p.SolutionName));
            Assert.Equal("SolleLia.VLicense, SolleLia", products[0].LicenseFeatures[0].Assembly);
            // The registry is kept as XML in this farm property.
            Assert.Contains("<Products", SPFarmUtility.GetFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS"));

            receiver.FeatureUninstalling(properties);
            // Uninstalling leaves no products at all.
            Assert.Empty(new ProductRegistry().LoadProducts());
        }

        [Fact]
        public void FarmFeatureCreatesTheSolleLiaListAndDeletesIt()
        {
            Farm.New();
            var receiver = new SolleLiaFarmEventReceiver();
            receiver.FeatureActivated(Farm.On(SPFarm.Local));
            // Activating twice still leaves exactly one list titled SolleLia.
            receiver.FeatureActivated(Farm.On(SPFarm.Local));

            SPWeb web = SPAdministrationWebApplication.Local.Sites[0].RootWeb;
            SPList list = web.Lists["SolleLia"];
            Assert.Single(web.Lists.Cast<SPList>(), l => l.Title == "SolleLia");
            // Title is hidden in the list, while ShortUrl and LongUrl stay visible.
            Assert.True(list.Fields.GetField("Title").Hidden);
            Assert.False(list.Fields.GetField("ShortUrl").Hidden);
            Assert.False(list.Fields.GetField("LongUrl").Hidden);

            receiver.FeatureDeactivating(Farm.On(SPFarm.Local));
            Assert.False(web.ListExists("SolleLia"));
        }

        [Fact]
        public void WebApplicationFeatureStoresTheDefaultOnceAndOwnsItsModifications()
        {
            SPWebApplication content = Farm.New();
            SPWebApplication other = SPFarm.Local.AddWebApplication("http://127.0.0.1:8092/");
            // This modification has a different owner, so it shows that deactivation removes only
            // Prirador's own entries.
            var foreign = new SPWebConfigModification("add[@name='Other']", "configuration/system.web/httpModules") { Owner = "Someone" };
            content.WebConfigModifications.Add(foreign);
            var receiver = new SolleLiaSiteCollectionEventReceiver();

            receiver.FeatureActivated(Farm.On(content));
            receiver.FeatureActivated(Farm.On(other));
            Assert.Equal("http://127.0.0.1:8090", SPAdministrationWebApplication.Local.Properties["DefaultShortUrl"]);
            var ours = content.WebConfigModifications.Where(m => m.Owner == "Prirador").ToList();
            // There are two Prirador entries, one for the classic pipeline section and one for the
            // integrated one, in that order, and both name UrlShortenerHttpModule.
            Assert.Equal(new[] { "configuration/system.web/httpModules", "configuration/system.webServer/modules" }, ours.Select(m => m.Path));
            Assert.All(ours, m => Assert.Contains(typeof(UrlShortenerHttpModule).AssemblyQualifiedName, m.Value));

            receiver.FeatureDeactivating(Farm.On(content));
            // Afterwards exactly the foreign modification is left.
            Assert.Equal(new[] { foreign }, content.WebConfigModifications);
        }
    }
}
