namespace BririRo.App.Services;

/// <summary>
/// Redirects GET requests for official Mojang content to the
/// BMCLAPI mirror before they leave the client, falling back to the original
/// URL whenever the mirror request fails.
/// </summary>
public sealed class BmclMirrorHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    public const string MirrorHost = "bmclapi2.bangbang93.com";

    public Action<Uri, bool>? RequestCompleted { get; set; }

    public bool PreferMirror { get; set; } = true;

    public static Uri? Map(Uri original)
    {
        if (original.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        var tail = original.PathAndQuery;
        return original.Host.ToLowerInvariant() switch
        {
            "launchermeta.mojang.com" or "launcher.mojang.com" or "piston-meta.mojang.com" or "piston-data.mojang.com"
                => new Uri($"https://{MirrorHost}{tail}"),
            "resources.download.minecraft.net"
                => new Uri($"https://{MirrorHost}/assets{tail}"),
            "libraries.minecraft.net"
                => new Uri($"https://{MirrorHost}/maven{tail}"),
            _ => null,
        };
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var original = request.RequestUri ?? throw new InvalidOperationException("HTTP 请求缺少地址。");
        // Only GET is mirrored, so requests with bodies are never rewritten and can always be
        // resent unchanged.
        var mirror = PreferMirror && request.Method == HttpMethod.Get ? Map(original) : null;
        if (mirror is null)
        {
            return await base.SendAsync(request, cancellationToken);
        }

        try
        {
            // A fresh request message is built because the original must stay unsent for the
            // fallback below.
            using var mirrored = new HttpRequestMessage(HttpMethod.Get, mirror);
            // Keep our mirror probe short; headers are copied from the
            // original request.
            using var mirrorTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 20-second limit applies only to the mirror attempt, so a slow mirror falls back
            // quickly instead of using the whole client timeout.
            mirrorTimeout.CancelAfter(TimeSpan.FromSeconds(20));

            foreach (var header in request.Headers)
            {
                mirrored.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            var response = await base.SendAsync(mirrored, mirrorTimeout.Token);
            if (response.IsSuccessStatusCode)
            {
                RequestCompleted?.Invoke(mirror, true);
                return response;
            }

            // A failed mirror response is disposed before retrying so its connection is not
            // leaked.
            response.Dispose();
            RequestCompleted?.Invoke(mirror, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Deliberately swallow mirror failures and retry against the
            // official URL; the caller only sees the original response or
            // the original exception if both fail.
            RequestCompleted?.Invoke(mirror, false);
        }

        return await base.SendAsync(request, cancellationToken);
    }
}
