/*
 * Decides which addresses may be shown inside the app and which may be handed to an external
 * browser.
 */
namespace BririRo.App.Services;

public static class WebsiteNavigationPolicy
{
    public const string Home="https://www.torsavex.example/";
    public const string RuntimeDownload="https://developer.microsoft.com/microsoft-edge/webview2/#download-section";
    public static bool CanEmbed(string address)=>Uri.TryCreate(address,UriKind.Absolute,out var uri)
        &&uri.Scheme==Uri.UriSchemeHttps&&uri.Port==443&&uri.UserInfo.Length==0
        &&(uri.IdnHost.Equals("www.torsavex.example",StringComparison.OrdinalIgnoreCase)
            ||uri.IdnHost.Equals("torsavex.example",StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Accepts http or https with any host or port and rejects only user info.
    /// </summary>
    public static bool CanOpenExternally(string address)=>Uri.TryCreate(address,UriKind.Absolute,out var uri)
        &&(uri.Scheme==Uri.UriSchemeHttps||uri.Scheme==Uri.UriSchemeHttp)&&uri.UserInfo.Length==0;
}
