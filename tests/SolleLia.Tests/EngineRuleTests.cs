using System;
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
            Assert.Throws<SecureLicenseException>(() => (bool)TriBool.Parse("Default"));
            Assert.Throws<InvalidCastException>(() => TriBool.Parse("maybe"));
        }
    }
}
