/*
 * Routes a share link to the protocol parser matching its scheme and returns the result as an
 * object tagged with its link type. The scheme is compared case-insensitively, "hy2" is an alias
 * for hysteria2, and an unknown scheme or a rejected link returns false.
 */
using GarteRio.App.Models;

namespace GarteRio.App.Services
{
    public static class ShareLinkParser
    {
        public static bool TryParse(string shareLink, out ProxyLinkType type, out object parsed)
        {
            // Outputs are set before any check, so on every false return the caller gets Vless
            // with an empty VlessParsedLink and must rely on the return value, not these.
            type = ProxyLinkType.Vless;
            parsed = new VlessParsedLink();

            if (string.IsNullOrWhiteSpace(shareLink))
            {
                return false;
            }

            // The scheme is the trimmed text before "://"; it is not read through Uri, which refuses
            // a padded vmess link. The untrimmed original is what the protocol parser receives.
            var schemeEnd = shareLink.Trim().IndexOf("://", StringComparison.Ordinal);
            // -1 means no "://" and 0 means an empty scheme such as "://host"; both are rejected.
            if (schemeEnd <= 0)
            {
                return false;
            }

            switch (shareLink.Trim()[..schemeEnd].ToLowerInvariant())
            {
                case "vless":
                    if (VlessShareLinkParser.TryParse(shareLink, out var vless))
                    {
                        return Yield(ProxyLinkType.Vless, vless, out type, out parsed);
                    }
                    // A link the protocol parser rejects falls through to false rather than trying
                    // another scheme.
                    break;
                case "hysteria2":
                case "hy2":
                    if (Hysteria2ShareLinkParser.TryParse(shareLink, out var h2))
                    {
                        return Yield(ProxyLinkType.Hysteria2, h2, out type, out parsed);
                    }
                    break;
                case "hysteria":
                    if (HysteriaShareLinkParser.TryParse(shareLink, out var hy))
                    {
                        return Yield(ProxyLinkType.Hysteria, hy, out type, out parsed);
                    }
                    break;
                case "vmess":
                    if (VmessShareLinkParser.TryParse(shareLink, out var vm))
                    {
                        return Yield(ProxyLinkType.Vmess, vm, out type, out parsed);
                    }
                    break;
                case "trojan":
                    if (TrojanShareLinkParser.TryParse(shareLink, out var tr))
                    {
                        return Yield(ProxyLinkType.Trojan, tr, out type, out parsed);
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Boxes the parsed link as object, so callers need the returned type to know what to cast
        /// it back to.
        /// </summary>
        private static bool Yield<T>(ProxyLinkType foundType, T foundLink, out ProxyLinkType type, out object parsed)
        {
            type = foundType;
            parsed = foundLink!;
            return true;
        }
    }
}
