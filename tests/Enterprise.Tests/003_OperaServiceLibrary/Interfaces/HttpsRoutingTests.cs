using System.IO;
using Atlas.Collections;
using OperaServiceLibrary.Http.Legacy;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary.Interfaces
{
    /// <summary>
    /// The routing the HTTPS host ships (HttpsConfig.xml, read by ApplicationContainer through the
    /// legacy HttpsConfig reader) sends each PMS path to its application.
    /// </summary>
    public class HttpsRoutingTests
    {
        [Theory]
        [InlineData("/OPI/", "OperaServiceLibrary.OpiAdapter.OpiApplication, OperaServiceLibrary")]
        [InlineData("/MI/", "OperaServiceLibrary.MiAdapter.MiApplication, OperaServiceLibrary")]
        [InlineData("/MI/Settlement/", "OperaServiceLibrary.MiAdapter.MiApplication, OperaServiceLibrary")]
        [InlineData("/TADA/TokenCreate/", "OperaServiceLibrary.TadaAdapter.TadaService, OperaServiceLibrary")]
        [InlineData("/TADA/TokenDecrypt/", "OperaServiceLibrary.TadaAdapter.TadaService, OperaServiceLibrary")]
        [InlineData("/TADA/HealthCheck/", "OperaServiceLibrary.TadaAdapter.TadaService, OperaServiceLibrary")]
        public void ShippedConfigRoutesThePathToItsApplication(string path, string handlerType)
        {
            var config = Util.LoadLegacyConfig(new StreamReader("HttpsConfig.xml"));
            var router = new PathRouter<string>();
            foreach (var app in config.Applications)
            {
                Assert.True(app.SslOnly);
                router.AddRoute(app.Path, app.MatchMode, app.HandlerType);
            }

            Assert.True(router.TryGetRoute(path, out string routed));
            Assert.Equal(handlerType, routed);
        }

        [Fact]
        public void AnUnlistedPathHasNoApplication()
        {
            var config = Util.LoadLegacyConfig(new StreamReader("HttpsConfig.xml"));
            var router = new PathRouter<string>();
            foreach (var app in config.Applications)
                router.AddRoute(app.Path, app.MatchMode, app.HandlerType);

            Assert.False(router.TryGetRoute("/POS/", out _));
        }
    }
}
