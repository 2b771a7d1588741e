using System.ComponentModel;
using TestClientCore;
using Xunit;

namespace Enterprise.Tests.TestClientCore
{
    public class AutoExpandableTests
    {
        public class Address { public string City { get; set; } public string Zip { get; set; } }
        public class Customer { public string Name { get; set; } public Address Home { get; set; } public string Note { get; set; } }

        [Fact]
        public void NestedObjectIsShownAndExpandedAsThePropertyGridReadsIt()
        {
            var wrapped = AutoExpandableTypeDescriptor.Wrap(new Customer { Name = "Ann", Home = new Address { City = "Oslo", Zip = "0150" } });

            var home = TypeDescriptor.GetProperties(wrapped)["Home"];
            Assert.NotNull(home);
            var value = home.GetValue(((ICustomTypeDescriptor)wrapped).GetPropertyOwner(home));
            Assert.Equal("Address { City = Oslo, Zip = 0150 }", home.Converter.ConvertToString(value));
            Assert.True(home.Converter.GetPropertiesSupported());
            Assert.Equal(2, home.Converter.GetProperties(value).Count);
        }
    }
}
