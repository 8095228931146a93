/*
 * Rejects share links whose "type" query value is grpc, matched case-insensitively, with a
 * localized error. Text that is not an absolute URI, or that has no type (treated as tcp), passes.
 */
using JsonSourceGeneration;

namespace GarteRio.App.Services;

public static class ProxyCompatibility
{
    /// <summary>Fail fast before sing-box/xray to avoid cryptic “empty config path”.</summary>
    public static void EnsureSingBoxCompatible(string shareLink)
    {
        if (!Uri.TryCreate(shareLink.Trim(), UriKind.Absolute, out var uri))
            return;

        var type = QueryStringHelper.GetFirstValue(QueryStringHelper.ParseQuery(uri.Query), new[] { "type" }) ?? "tcp";
        if (type.Equals("grpc", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                AppLocalization.T("err_grpc_transport"));
    }
}
