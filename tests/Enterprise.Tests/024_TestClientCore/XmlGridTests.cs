using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using TestClientCore;
using Xunit;

namespace Enterprise.Tests.TestClientCoreGrid
{
    /// <summary>
    /// What the test client's property grid shows for a message object: its XML names, XML enum
    /// codes and booleans, and reset to the declared default.
    /// </summary>
    public class XmlGridTests
    {
        public enum CardKind
        {
            [XmlIgnore] Unset,
            [XmlEnum("cc")] Credit,
            [XmlEnum("dc")] Debit,
        }

        public class Message
        {
            [XmlElement("merchantRef")] public string MerchantReference { get; set; }
            [XmlAttribute("lane")] public string Lane { get; set; }
            [XmlIgnore] public string Hidden { get; set; }
            public string ReadOnly { get { return "x"; } }
            public CardKind Kind { get; set; }
            public bool Approved { get; set; }
            [DefaultValue("EXAMPLECO")] public string InterfaceName { get; set; }
            public int Count { get; set; }
        }

        private static PropertyDescriptorCollection Properties(Message m)
        {
            return ((ICustomTypeDescriptor)new AutoExpandableTypeDescriptor(m)).GetProperties();
        }

        [Fact]
        public void PropertiesShowUnderTheirXmlNamesAndUnsendableOnesAreHidden()
        {
            var names = Properties(new Message()).Cast<PropertyDescriptor>().Select(p => p.DisplayName).ToList();

            Assert.Contains("merchantRef", names);
            Assert.Contains("lane", names);
            Assert.DoesNotContain("Hidden", names);
            Assert.DoesNotContain("ReadOnly", names);
        }

        [Fact]
        public void EnumsAndBoolsAreEditedByTheirXmlText()
        {
            var props = Properties(new Message());
            var kind = props["Kind"].Converter;
            var approved = props["Approved"].Converter;

            Assert.Equal("dc", kind.ConvertToString(CardKind.Debit));
            Assert.Equal(CardKind.Credit, kind.ConvertFromString("cc"));
            Assert.Equal(new object[] { CardKind.Unset, CardKind.Credit, CardKind.Debit }, kind.GetStandardValues().Cast<object>().OrderBy(v => (int)v).ToArray());
            Assert.Equal("true", approved.ConvertToString(true));
            Assert.Equal(false, approved.ConvertFromString("0"));
        }

        [Fact]
        public void ResetGoesToTheDeclaredDefaultElseTheTypeDefault()
        {
            var m = new Message { InterfaceName = "OTHER", Count = 5, MerchantReference = "R1" };
            var props = Properties(m);

            Assert.True(props["InterfaceName"].CanResetValue(m));
            props["InterfaceName"].ResetValue(m);
            props["Count"].ResetValue(m);
            props["MerchantReference"].ResetValue(m);

            Assert.Equal("EXAMPLECO", m.InterfaceName);
            Assert.Equal(0, m.Count);
            Assert.Null(m.MerchantReference);
            Assert.False(props["InterfaceName"].CanResetValue(m));
        }
    }
}
