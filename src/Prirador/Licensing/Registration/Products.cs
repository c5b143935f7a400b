using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prirador.Licensing.Registration
{
  /// <summary>
  /// The list serializes under the root element "Products", and that must match the XML handed to
  /// ProductRegistry.
  /// </summary>
  [XmlRoot(ElementName = "Products")]
  public class PriradorProducts : List<Product>
  {
  }

  /// <summary>
  /// This is a plain serializable data type. It needs a public parameterless constructor and public
  /// read/write properties so XmlSerializer can round-trip it.
  /// </summary>
  public class Product
  {
    #region Fields

    /// <summary>
    /// Feature name.
    /// </summary>
    private string name;

    /// <summary>
    /// The solution product name.
    /// </summary>
    private string solutionName;

    /// <summary>
    /// Feature description.
    /// </summary>
    private string description;

    /// <summary>
    /// Prirador software product type.
    /// </summary>
    private string type;

    /// <summary>
    /// Product version.
    /// </summary>
    private string version;

    /// <summary>
    /// Collection of features for the product.
    /// </summary>
    private LicenseFeatures licenseFeatures;

    /// <summary>
    /// Collection of components for the product.
    /// </summary>
    private Components components;

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the name of the feature.
    /// </summary>
    /// <value>The name.</value>
    public string Name
    {
      get { return name; }
      set { name = value; }
    }

    /// <summary>
    /// Gets or sets the name of the solution.
    /// </summary>
    /// <value>The solution name.</value>
    public string SolutionName
    {
      get { return solutionName; }
      set { solutionName = value; }
    }

    /// <summary>
    /// Gets or sets the feature description.
    /// </summary>
    /// <value>The description.</value>
    public string Description
    {
      get { return description; }
      set { description = value; }
    }

    /// <summary>
    /// Gets or sets the product type.
    /// </summary>
    /// <value>The type.</value>
    public string Type
    {
      get { return type; }
      set { type = value; }
    }

    /// <summary>
    /// Gets or sets the product version.
    /// </summary>
    /// <value>The version.</value>
    public string Version
    {
      get { return version; }
      set { version = value; }
    }

    /// <summary>
    /// Gets or sets the prodct license features.
    /// </summary>
    /// <value>The license features.</value>
    public LicenseFeatures LicenseFeatures
    {
      get { return licenseFeatures; }
      set { licenseFeatures = value; }
    }

    /// <summary>
    /// Gets or sets the prodct components.
    /// </summary>
    /// <value>The components.</value>
    public Components Components
    {
      get { return components; }
      set { components = value; }
    }
    #endregion
  }

  /// <summary>
  /// RegisterTrialForProducts reads only the first entry; any further entries are stored but not
  /// used there.
  /// </summary>
  public class LicenseFeatures : List<LicenseFeature>
  {
  }

  /// <summary>
  /// Assembly holds a type name that Type.GetType must resolve. Outside this assembly or mscorlib,
  /// it needs to be assembly-qualified.
  /// </summary>
  public class LicenseFeature
  {
    private string assembly;

    /// <summary>
    /// Gets or sets the name of the assembly.
    /// </summary>
    /// <value>The name of the assembly.</value>
    public string Assembly
    {
      get { return assembly; }
      set { assembly = value; }
    }
  }

  /// <summary>
  /// This is a serializable list of components kept with each product.
  /// </summary>
  public class Components : List<Component>
  {
  }

  public class Component
  {
    /// <summary>
    /// Component name.
    /// </summary>
    private string name;

    /// <summary>
    /// Gets or sets the name of the component.
    /// </summary>
    /// <value>The name.</value>
    public string Name
    {
      get { return name; }
      set { name = value; }
    }

  }
}
