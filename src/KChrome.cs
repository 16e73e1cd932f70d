using System;
using UnityEngine;
using VoltstroStudios.UnityWebBrowser;

/// The page over a Chromium view (UnityWebBrowser): the surface KWeb takes when the overlay does not open.
public class KChrome : MonoBehaviour, IKWeb
{
    public static KChrome I;
    public WebBrowserView view;

    public static KChrome Open(string url)
    {
        // One view, as with the overlay: opening again only loads the new URL.
        if (I) { I.LoadURL(url); return I; }
        var go = new GameObject("Chromium");
        DontDestroyOnLoad(go);
        I = go.AddComponent<KChrome>();
        I.view = new WebBrowserView();
        I.view.Client.OnConsoleMessage += Console;
        I.LoadURL(url);
        return I;
    }

    public bool Visible { get => view.Visible; set => view.Visible = value; }
    public bool MouseOver => view.MouseOver;
    // Same scale as the overlay, so the page lays out for the same 900-pixel height.
    public double DeviceScale => Math.Max(0.5, Screen.height / 900.0);
    public bool Ready => view != null;

    public void LoadURL(string url) => view.Client.LoadUrl(url);
    // The script runs in the browser's own process; no value comes back.
    public string Eval(string js) { view.Client.ExecuteJs(js); return null; }
    public void Focus(bool on) => view.Focused = on;

    // The page signals the game as on the overlay: console lines starting with "@@u".
    static void Console(string m)
    {
        if (m.StartsWith("@@u")) KWeb.Raise(m.Substring(3));
        else Debug.Log("[Sytato] sayfa: " + m);
    }

    void OnDestroy() { if (I == this) I = null; }
}
