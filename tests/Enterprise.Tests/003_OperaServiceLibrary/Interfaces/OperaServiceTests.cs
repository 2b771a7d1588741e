using OperaServiceLibrary;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary.Interfaces
{
    /// <summary>
    /// OperaService's Get and Post of a bare message, with no listener's context: the message is
    /// run as an XML POSRequest.
    /// </summary>
    public class OperaServiceTests
    {
        [Fact]
        public void GetAndPostOfABareMessageRunItAsAnXmlRequest()
        {
            using (new FigaroGatewayHost())
            {
                var service = (OperaService)FigaroGatewayHost.ServicePost().Target;
                const string heartbeat = "<POSRequest><RequestType>Heartbeat</RequestType></POSRequest>";

                Assert.Contains("<Message>Heartbeat</Message>", service.Get(heartbeat));
                Assert.Contains("<Message>Heartbeat</Message>", service.Post(heartbeat));
            }
        }
    }
}
