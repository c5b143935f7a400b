/*
 * Unit checks on pieces of the licensing engine that need no farm or web host: XML round trips of
 * licence values, resources and string lists, and conversions of tri-state booleans, versions and
 * assembly identities. A last check covers the fade control's Finished event. Each test builds its
 * objects directly and asserts on returned values or on the XML text they write.
 */
using System;
using System.IO;
using System.Xml;
using DeployLX.Licensing.Limits;
using Xunit;

namespace SolleLia.Tests
{
    public class EngineRuleTests
    {
        [Fact]
        public void LicenceValuesSurviveTheirXmlRoundTrip()
        {
            var values = new LicenseValuesDictionary();
            // The values hold &, < and > and a newline, so the round trip shows that escaping and
            // line breaks survive ToXmlString and FromXmlString.
            values.Add("serialNumber", "SLL-1234 & <5>");
            values.Add("name", "Ann\nSmith");
            var read = new LicenseValuesDictionary();
            read.FromXmlString(values.ToXmlString());
            Assert.Equal(2, read.Count);
            Assert.Equal("SLL-1234 & <5>", read["serialNumber"]);
            Assert.Equal("Ann\nSmith", read["name"]);
        }

        [Fact]
        public void TriBoolParsesAndConvertsItsThreeValues()
        {
            Assert.Equal(TriBoolValue.Yes, (TriBoolValue)TriBool.Parse("true"));
            Assert.Equal(TriBoolValue.No, (TriBoolValue)TriBool.Parse("N"));
            Assert.Equal(TriBoolValue.Default, (TriBoolValue)TriBool.Parse(""));
            Assert.True(TriBool.Parse("1"));
            Assert.Equal(0, (int)(TriBool)false);
            // Converting the parsed "Default" to bool must throw SecureLicenseException, while
            // text outside the known forms, such as "maybe", must already fail in Parse with
            // InvalidCastException.
            Assert.Throws<SecureLicenseException>(() => (bool)TriBool.Parse("Default"));
            Assert.Throws<InvalidCastException>(() => TriBool.Parse("maybe"));
        }

        [Fact]
        public void ResourcesAndListsWriteAndReadTheirXml()
        {
            var output = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new LicenseResource { Source = "res/logo.png" }.WriteXml(writer, LicenseXml.None);
            // The name attribute is the file name part of Source: "res/logo.png" gives "logo.png".
            Assert.Equal("<Resource name=\"logo.png\" source=\"res/logo.png\" />", output.ToString());

            var reader = XmlReader.Create(new StringReader("<Root><Names><Item value='a'/><Item value='b'/></Names><Next/></Root>"));
            reader.ReadStartElement("Root");
            var names = new StringCollection();
            // ReadXml reads the value attribute of each Item under Names, returns true and leaves
            // the reader on the next sibling, Next.
            Assert.True(names.ReadXml(reader, "Names", null, null, true));
            Assert.Equal(new[] { "a", "b" }, new[] { names[0], names[1] });
            Assert.Equal("Next", reader.Name);
        }

        [Fact]
        public void VersionsIdentitiesAndAboutTextConvert()
        {
            Assert.Equal(new Version(1, 2, 3, 4), new ProductVersion(new Version(1, 2, 3, 4)).ToSystemVersion());
            Assert.Null(new AssemblyIdentity("Plain, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null").ToAssemblyName().GetPublicKeyToken());
            Assert.NotNull(ActivationLimit.BuildAboutText(null, new SecureLicenseContext(new SecureLicense(), null)));
        }

        [Fact]
        public void AFadeControlStopsBeforeAnyFade()
        {
            using (var fade = new ImageFadeControl())
            {
                bool finished = false;
                fade.Finished += delegate { finished = true; };
                fade.Stop();
                Assert.True(finished);
            }
        }
    }
}
