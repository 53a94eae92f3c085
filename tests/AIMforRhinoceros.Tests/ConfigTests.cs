using Welrolio.Runtime.Windows;
using Xunit;

namespace AIMforRhinoceros.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ConstLoadsTheShippedConfigAndNamesTrustedUrls()
        {
            Assert.Equal("AIRender", Const.ModuleName);
            Assert.Equal($"{Const.PluginName} v{Const.ClientVersion}", Const.WindowTitle);
            Assert.EndsWith("#/aiRendering?standalone=1", Const.UrlaiRendering);
            Assert.True(TrustedOriginPolicy.IsTrustedUri(Const.Url));
            Assert.True(TrustedOriginPolicy.IsTrustedUri(Const.UrlaiRendering));
        }
    }
}
