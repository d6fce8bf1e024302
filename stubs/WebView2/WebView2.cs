// Stand-in for the WebView2 browser (Microsoft.Web.WebView2), which this machine cannot run: only
// what src/Program.cs calls. Navigate fetches the page over HTTP and shows its text.
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2EnvironmentOptions {
        /// <summary>
        /// The browser arguments are ignored here, while WebView2 passes them to the browser
        /// process it starts.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) {
        }
    }

    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2 {
        private readonly TextBox _view;

        internal CoreWebView2(TextBox view) {
            _view = view;
        }

        public async void Navigate(string uri) {
            string page;
            try {
                page = await new WebClient().DownloadStringTaskAsync(uri);
            }
            catch (WebException ex) {
                page = ex.Message;
            }
            // The page is shown as text with its tags removed, whereas WebView2 renders the HTML
            // and runs its scripts.
            _view.Lines = WebUtility.HtmlDecode(Regex.Replace(page, "<[^>]*>", "")).Split('\n');
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        private readonly TextBox _page = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill };

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            Controls.Add(_page);
            CoreWebView2 = new CoreWebView2(_page);
            return Task.CompletedTask;
        }
    }
}
