// Stand-in browser engine (assembly mono-webkit), which Mono's WebBrowser loads when
// MONO_BROWSER_ENGINE=webkit; Mono has no HTML engine here. It draws nothing: a load that
// WinForms starts or stops finishes at once, so IsBusy settles. It keeps the page it is given,
// as an engine that renders it would: the HTML read from the DocumentStream is the document's
// HTML that DocumentText returns, until text set through DocumentText replaces it. Whatever else
// the interface offers throws NotSupportedException.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

#pragma warning disable 67 // events that this engine never raises
namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser
    {
        private string documentHtml = string.Empty;
        private Stream pageTaken;
        private readonly INavigation navigation;
        private readonly IDocument document;

        public WebBrowser()
        {
            navigation = (INavigation)new Part(typeof(INavigation), (name, args) => {
                if (name != "Stop" && name != "Go" && name != "Reload" && name != "Back" && name != "Forward" && name != "Home")
                    throw new NotSupportedException(name);
                FinishLoad();
                return false;
            }).GetTransparentProxy();
            IElement documentElement = (IElement)new Part(typeof(IElement), (name, args) => {
                if (name != "get_OuterHTML" && name != "set_OuterHTML")
                    throw new NotSupportedException(name);
                TakePage();
                if (name == "set_OuterHTML")
                    documentHtml = (string)args[0];
                return documentHtml;
            }).GetTransparentProxy();
            document = (IDocument)new Part(typeof(IDocument), (name, args) => {
                if (name != "get_DocumentElement")
                    throw new NotSupportedException(name);
                return documentElement;
            }).GetTransparentProxy();
        }

        /// <summary>
        /// Tells WinForms that the load finished, once the page is taken. WinForms then reads the
        /// DocumentStream's Length and Position, which the viewer's CryptoStream cannot give (nor
        /// a null stream): that failure stays here, since the page is already kept.
        /// </summary>
        private void FinishLoad()
        {
            if (LoadFinished == null)
                return;
            TakePage();
            try {
                LoadFinished(this, new LoadFinishedEventArgs("about:blank"));
            } catch (NotSupportedException) {
            } catch (NullReferenceException) {
            }
        }

        /// <summary>
        /// Reads the DocumentStream that WinForms holds for this engine to its end, once, and keeps
        /// its HTML as the document's; the viewer closes the stream itself.
        /// </summary>
        private void TakePage()
        {
            if (LoadFinished == null)
                return;
            FieldInfo data = LoadFinished.Target.GetType().GetField("data", BindingFlags.Instance | BindingFlags.NonPublic);
            Stream stream = data == null ? null : data.GetValue(LoadFinished.Target) as Stream;
            if (stream == null || stream == pageTaken || !stream.CanRead)
                return;
            pageTaken = stream;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                documentHtml = reader.ReadToEnd();
        }

        public bool Load(IntPtr handle, int width, int height) { return true; }
        public void Shutdown() { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }
        public void Render(byte[] data) { }
        public void Render(string html) { }
        public void Render(string html, string uri, string contentType) { }
        public void ExecuteScript(string script) { throw new NotSupportedException("ExecuteScript"); }
        public bool Initialized { get { return true; } }
        public IWindow Window { get { throw new NotSupportedException("Window"); } }
        public IDocument Document { get { return document; } }
        public bool Offline { get; set; }
        public INavigation Navigation { get { return navigation; } }

        public event NodeEventHandler KeyDown;
        public event NodeEventHandler KeyPress;
        public event NodeEventHandler KeyUp;
        public event NodeEventHandler MouseClick;
        public event NodeEventHandler MouseDoubleClick;
        public event NodeEventHandler MouseDown;
        public event NodeEventHandler MouseEnter;
        public event NodeEventHandler MouseLeave;
        public event NodeEventHandler MouseMove;
        public event NodeEventHandler MouseUp;
        public event EventHandler Focus;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event AlertEventHandler Alert;
        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event ProgressChangedEventHandler ProgressChanged;
        public event LoadFinishedEventHandler LoadFinished;
        public event StatusChangedEventHandler StatusChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event ContextMenuEventHandler ContextMenuShown;
        public event NavigationRequestedEventHandler NavigationRequested;

        /// <summary>A DOM or navigation object whose calls go to one handler, by method name.</summary>
        private class Part : RealProxy
        {
            private readonly Func<string, object[], object> handler;

            public Part(Type type, Func<string, object[], object> handler) : base(type)
            {
                this.handler = handler;
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                try {
                    object result = handler(call.MethodName, call.Args);
                    return new ReturnMessage(((MethodInfo)call.MethodBase).ReturnType == typeof(void) ? null : result, null, 0, call.LogicalCallContext, call);
                } catch (System.Exception e) {
                    return new ReturnMessage(e, call);
                }
            }
        }
    }
}
