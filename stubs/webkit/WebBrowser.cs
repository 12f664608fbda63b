// Stand-in browser engine (assembly mono-webkit), which Mono's WebBrowser loads when
// MONO_BROWSER_ENGINE=webkit; Mono has no HTML engine here. It draws nothing and renders no
// page: a load that WinForms starts or stops finishes at once, so IsBusy settles, and the HTML
// set through DocumentText is kept and read back. Whatever else the interface offers throws
// NotSupportedException.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

#pragma warning disable 67 // events that this engine never raises
namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser
    {
        private string documentHtml = string.Empty;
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
                if (name == "set_OuterHTML")
                    documentHtml = (string)args[0];
                else if (name != "get_OuterHTML")
                    throw new NotSupportedException(name);
                return documentHtml;
            }).GetTransparentProxy();
            document = (IDocument)new Part(typeof(IDocument), (name, args) => {
                if (name != "get_DocumentElement")
                    throw new NotSupportedException(name);
                return documentElement;
            }).GetTransparentProxy();
        }

        /// <summary>
        /// Tells WinForms that the load finished. WinForms then reads the DocumentStream's Length
        /// and Position, which the viewer's CryptoStream cannot give (nor a null stream): the page
        /// is not rendered, and that failure stays here. The stream is first read to its end and
        /// dropped, as an engine that renders it would read it, so that the viewer can close it.
        /// </summary>
        private void FinishLoad()
        {
            if (LoadFinished == null)
                return;
            FieldInfo data = LoadFinished.Target.GetType().GetField("data", BindingFlags.Instance | BindingFlags.NonPublic);
            Stream stream = data == null ? null : data.GetValue(LoadFinished.Target) as Stream;
            if (stream != null && stream.CanRead && !stream.CanSeek)
                stream.CopyTo(Stream.Null);
            try {
                LoadFinished(this, new LoadFinishedEventArgs("about:blank"));
            } catch (NotSupportedException) {
            } catch (NullReferenceException) {
            }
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
