/*
 * Owns WebView2 setup for the bridge: the constructor creates the JavascriptFunctionInterop and
 * starts initialization, which hooks navigation, content and new-window events and then opens
 * Const.Url. The host object is withdrawn whenever navigation begins and re-added during content
 * loading only if the current source is trusted, so only trusted pages can reach it. Untrusted
 * navigations are cancelled, and new-window requests never open a separate window.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Wpf;

namespace Welrolio.Runtime.Windows
{
    /// <summary>
    /// Keeps WebView initialization and the script bridge in one place.
    /// </summary>
    public sealed class LaunchService
    {
        /// <summary>
        /// Script reaches the bridge as chrome.webview.hostObjects.dotnet.
        /// </summary>
        private const string HostObjectName = "dotnet";

        private readonly WebView2 _webView;
        private readonly JavascriptFunctionInterop _bridge;
        /// <summary>
        /// Tracks registration so removal is attempted only after the object was actually added.
        /// </summary>
        private bool _bridgeAttached;

        public LaunchService(WebView2 webView, IEventProcessor eventProcessor)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
            _bridge = new JavascriptFunctionInterop(webView, eventProcessor);
            // Initialization starts here and is exposed as a task; CoreWebView2 is unavailable
            // until it completes, so callers await Initialization or go through
            // NavigateTrustedAsync.
            Initialization = InitializeWebView2Async();
        }

        public Task Initialization { get; }

        public async Task<bool> NavigateTrustedAsync(string value)
        {
            await Initialization;
            return NavigateTrusted(value);
        }

        private async Task InitializeWebView2Async()
        {
            await _webView.EnsureCoreWebView2Async();

            _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            _webView.CoreWebView2.ContentLoading += OnContentLoading;
            _webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;

            // Handlers are attached before the first navigation, so it already passes the trust
            // checks; an untrusted entry URL faults Initialization.
            if (!NavigateTrusted(Const.Url))
            {
                throw new InvalidOperationException("产品入口 URL 不在 WebView 信任白名单内。");
            }
        }

        private bool NavigateTrusted(string value)
        {
            if (!TrustedOriginPolicy.IsTrustedUri(value))
            {
                return false;
            }

            _webView.CoreWebView2.Navigate(value);
            return true;
        }

        private void OnNavigationStarting(
            object sender,
            Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs eventArgs)
        {
            // The bridge is removed at the start of every navigation, before the trust decision.
            RemoveBridge();
            if (!TrustedOriginPolicy.IsTrustedUri(eventArgs.Uri))
            {
                eventArgs.Cancel = true;
            }
        }

        private void OnContentLoading(
            object sender,
            Microsoft.Web.WebView2.Core.CoreWebView2ContentLoadingEventArgs eventArgs)
        {
            RemoveBridge();
            // The trust check uses the source of the document now loading.
            if (!TrustedOriginPolicy.IsTrustedUri(_webView.CoreWebView2.Source))
            {
                return;
            }

            _webView.CoreWebView2.AddHostObjectToScript(HostObjectName, _bridge);
            _bridgeAttached = true;
        }

        private void OnNewWindowRequested(
            object sender,
            Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs eventArgs)
        {
            // Marking the request handled keeps WebView2 from opening its own window whichever
            // branch follows; URIs that are neither trusted nor safe external are dropped.
            eventArgs.Handled = true;
            if (TrustedOriginPolicy.IsTrustedUri(eventArgs.Uri))
            {
                NavigateTrusted(eventArgs.Uri);
                return;
            }

            if (TrustedOriginPolicy.IsSafeExternalUri(eventArgs.Uri))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(eventArgs.Uri) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Logger.Log("外部链接打开失败：" + ex.Message);
                }
            }
        }

        private void RemoveBridge()
        {
            if (!_bridgeAttached)
            {
                return;
            }

            _webView.CoreWebView2.RemoveHostObjectFromScript(HostObjectName);
            _bridgeAttached = false;
        }
    }
}
