/*
 * Loads the Products.xml file kept under the feature's root folder and hands its whole XML text to
 * a ProductRegistry. Installing the feature registers those products, and uninstalling removes
 * them. Both handlers read the same relative path, so the file must still be there when
 * uninstalling runs.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.IO;
using Prirador.Licensing.Registration;

namespace Prirador.EventHandlers.Features
{
    /// <summary>
    /// Registers the products when the feature is installed and removes them when it is uninstalled.
    /// </summary>
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            string ProductsFilePath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // Clearing the resolver stops Load from fetching any external DTD or entity that the
            // XML refers to.
            doc.XmlResolver = null;
            doc.Load(ProductsFilePath);
            ProductRegistry reg = new ProductRegistry();
            // The registry is given the document as a string rather than a path, so it never has
            // to read the file itself.
            reg.RegisterProducts(doc.OuterXml);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            string ProductsFilePath = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.XmlResolver = null;
            doc.Load(ProductsFilePath);
            ProductRegistry reg = new ProductRegistry();
            // This runs in FeatureUninstalling, before the feature is gone, so the definition's
            // root folder and its Products.xml can still be read.
            reg.RemoveProducts(doc.OuterXml);
        }
    }
}
