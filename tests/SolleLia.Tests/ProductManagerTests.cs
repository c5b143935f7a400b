/*
 * Exercises the licensing calls of ProductManager for the VLicense type against the farm that
 * Farm.New sets up, which each test calls before anything else. The first test checks an
 * unlicensed product: its status, its time limit, a refused registration and the null-argument
 * checks. The second checks machine keys per server. The third checks activation info, which can
 * only be read once a licence document is stored in the local server's properties.
 */
using System;
using System.Linq;
using DeployLX.Licensing.Limits;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing;
using Xunit;

namespace SolleLia.Tests
{
    public class ProductManagerTests
    {
        [Fact]
        public void UnlicensedProductReportsNoLicenceAndRefusesRegistration()
        {
            Farm.New();
            // Every ProductManager call here identifies the server by its Id Guid as a string.
            string server = SPServer.Local.Id.ToString();
            Assert.Equal(0, ProductManager.GetLicenseStatus(typeof(VLicense), server));
            Assert.Equal(-1, ProductManager.GetLicenseTimeLimit(typeof(VLicense), server));

            // Registering with only a serial number, while no licence is stored, must throw an
            // exception whose message carries the E_NoLicensesFound code.
            var refused = Assert.Throws<Exception>(() => ProductManager.Register(typeof(VLicense), new System.Collections.Generic.Dictionary<string, string> { { "sn", "SLL-1" } }, server));
            Assert.Contains("E_NoLicensesFound", refused.Message);
            Assert.Throws<ArgumentNullException>(() => ProductManager.GetLicenseStatus(null, server));
            Assert.Throws<ArgumentNullException>(() => ProductManager.Register(typeof(VLicense), null, server));
        }

        [Fact]
        public void MachineKeysBelongToTheirServer()
        {
            Farm.New();
            SPServer first = SPServer.Local, second = SPFarm.Local.AddServer("server2");
            string key = ProductManager.GetMachineKey(first.Id.ToString());
            // Asking twice for the same server gives the same key, and a second server added to
            // the farm gets a different one.
            Assert.Equal(key, ProductManager.GetMachineKey(first.Id.ToString()));
            Assert.NotEqual(key, ProductManager.GetMachineKey(second.Id.ToString()));
            // A Guid that matches no server in the farm fails with this exact message.
            Assert.Equal("Target server not found", Assert.Throws<Exception>(() => ProductManager.GetMachineKey(Guid.NewGuid().ToString())).Message);
        }

        [Fact]
        public void ActivationInfoIsReadFromTheStoredLicenceDocument()
        {
            Farm.New();
            string server = SPServer.Local.Id.ToString();
            // Reading activation info fails while no licence document is stored for the product.
            Assert.Throws<Exception>(() => ProductManager.GetLicenceActivateInfo(server, "VLicense"));

            SPServer.Local.Properties[LicenseSettings2.GetProductTag()] = LicenceTests.Document;
            var info = ProductManager.GetLicenceActivateInfo(server, "VLicense");
            Assert.Equal(new[] { "Ann", "Org", "SLL", "ann@example.org" }, new[] { info["name"], info["organization"], info["sn"], info["email"] });
            // The mc entry must equal the machine key of the same server.
            Assert.Equal(ProductManager.GetMachineKey(server), info["mc"]);
        }
    }
}
