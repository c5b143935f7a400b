/*
 * Keeps the registered product list as XML in the farm property "VIRTOSOFTWARE_LICENSED_PRODUCTS",
 * and keys each product by SolutionName. Register and remove calls each load the whole stored
 * list, merge or filter it against products parsed from the caller's XML, and write the whole list
 * back. Products that are new on registration then get a reflective CheckLicense call, and any
 * error there is logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Prirador.Licensing.Helpers;

namespace Prirador.Licensing.Registration
{
  class ProductRegistry
  {
    internal void RegisterProducts(string productsXml)
    {
      if (String.IsNullOrEmpty(productsXml))
      {
        throw new ArgumentNullException("productsXml");
      }

      var registrationProducts = LoadProducts();

      var products = ParseXmlToProducts(productsXml);

      // Keeps only incoming products whose SolutionName is not already stored, compared
      // case-sensitively: stored {A, B} plus input {B, C} gives {C}.
      var newProducts = products.Where(product => !registrationProducts.Any(m => m.SolutionName.Equals(product.SolutionName))).ToList();
      if (newProducts.Any())
      {
        registrationProducts.AddRange(newProducts);
        // The list is saved before the trial calls run, so a product whose CheckLicense fails
        // still stays registered.
        SetRegisteredProducts(registrationProducts);

        RegisterTrialForProducts(newProducts);
      }
    }

    private void RegisterTrialForProducts(IEnumerable<Product> newProducts)
    {
      foreach (var newProduct in newProducts)
      {
        try
        {
          // An empty or null feature list, an unresolvable type name or a missing method throws
          // here, and the catch below logs it so the loop goes on to the next product.
          var feature = newProduct.LicenseFeatures[0];

          // Get the Assemble type
          var productType = Type.GetType(feature.Assembly);
          var instanceOfType = Activator.CreateInstance(productType);
          // Creates the type with its parameterless constructor and calls its no-argument
          // CheckLicense method on that instance.
          productType.InvokeMember("CheckLicense", System.Reflection.BindingFlags.InvokeMethod, null, instanceOfType, new object[] { });
        }
        catch (Exception ex)
        {
          PriradorTraceProvider.LogTrace("VLM: RegisterTrialLicenses failed " + ex.Message);
        }
      }
    }

    private void SetRegisteredProducts(PriradorProducts products)
    {
      if (products != null)
      {
        SPFarmUtility.SetFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS", GetXmlFromProducts(products));
      }
    }

    public PriradorProducts LoadProducts()
    {
      var products = SPFarmUtility.GetFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS");
      // A missing or empty property gives an empty collection rather than null, so callers can
      // filter and add to it directly.
      if (!string.IsNullOrEmpty(products))
      {
        return ParseXmlToProducts(products);
      }

      return new PriradorProducts();
    }

    private PriradorProducts ParseXmlToProducts(string inputXmlData)
    {
      var xmlSerializer = new XmlSerializer(typeof(PriradorProducts));
      var stringReader = new StringReader(inputXmlData);
      return (PriradorProducts)xmlSerializer.Deserialize(stringReader);
    }


    private string GetXmlFromProducts(PriradorProducts inputXmlData)
    {
      var xmlSerializer = new XmlSerializer(typeof(PriradorProducts));
      var stringWriter = new StringWriter();
      xmlSerializer.Serialize(stringWriter, inputXmlData);
      return stringWriter.ToString();
    }

    internal void RemoveProducts(string productsXml)
    {
      if (string.IsNullOrEmpty(productsXml))
      {
        throw new ArgumentNullException("productsXml");
      }

      var sourceRegist = LoadProducts();

      var products = ParseXmlToProducts(productsXml);

      // Stored {A, B, C} with input {B, X} saves {A, C}; input names that are not stored are
      // ignored, and the property is rewritten even when nothing matched.
      var resultProducts = sourceRegist.Where(m => !products.Any(n => m.SolutionName.Equals(n.SolutionName)));

      var newProductList = new PriradorProducts();
      newProductList.AddRange(resultProducts);
      SetRegisteredProducts(newProductList);
    }

    internal Product FindProduct(string solutionName)
    {
      // Returns null when no stored product has this SolutionName.
      return LoadProducts().FirstOrDefault(m => m.SolutionName.Equals(solutionName));
    }
  }
}
