// Stand-in for the embedded Chromium browser (VoltstroStudios.UnityWebBrowser, .Core) that KChrome drives.
// Not a browser: nothing is loaded, run or drawn. It keeps the URL it is told to load and the scripts it is
// given, and the page side (a test, or the start's console) sends the page's console lines through it.
using System;
using System.Collections.Generic;

namespace VoltstroStudios.UnityWebBrowser.Core
{
    /// The browser engine as the program talks to it.
    public class WebBrowserClient
    {
        public string Url { get; private set; }
        /// Scripts given since the last page load, oldest first.
        public readonly List<string> Scripts = new List<string>();
        public event Action<string> OnConsoleMessage;

        public void LoadUrl(string url) { Url = url; Scripts.Clear(); }
        public void ExecuteJs(string js) => Scripts.Add(js);

        /// Page side: the page writes a line to its console.
        public void Console(string message) => OnConsoleMessage?.Invoke(message);
    }
}

namespace VoltstroStudios.UnityWebBrowser
{
    /// The view the browser draws into: what the program set on it, and whether the mouse is over drawn page content.
    public class WebBrowserView
    {
        public readonly Core.WebBrowserClient Client = new Core.WebBrowserClient();
        public bool Visible, Focused, MouseOver;
    }
}
