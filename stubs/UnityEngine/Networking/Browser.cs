// Stand-in for the embedded-browser library (VoltstroStudios.UnityWebBrowser, .Core): empty namespaces so the `using` lines compile; placeholder until the web-HUD work. Not the library; plain holder for this program.
namespace VoltstroStudios.UnityWebBrowser { }
namespace VoltstroStudios.UnityWebBrowser.Core { }
