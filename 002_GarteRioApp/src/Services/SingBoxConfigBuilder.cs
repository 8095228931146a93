/*
 * Turns a proxy share link, or a local SOCKS endpoint, into a complete sing-box JSON configuration
 * string. The public entry points parse the link with ShareLinkParser, build one outbound tagged
 * "proxy" with a protocol-specific builder, and hand it to either the TUN assembler or the
 * local-listener assembler. Both assemblers add "direct" and "block" outbounds, the DNS section
 * from BuildTunDnsSection and an ordered rule list, then serialize with
 * JsonNodeWriter.ToIndentedJson. Rules, DNS servers and detours refer to each other only by tag
 * strings, so "proxy", "direct", "dns-local" and "dns-proxy" must stay in step across the methods.
 * The class keeps no state; each call builds a fresh tree.
 */
using System.IO;
using System.Text.Json.Nodes;
using GarteRio.App.Models;
using GarteRio.Text;

namespace GarteRio.App.Services;

/// <summary>
/// Корневая конфигурация sing-box. Для всех клиентов: <see cref="JsonNodeWriter.ToIndentedJson"/>.
/// </summary>
public static class SingBoxConfigBuilder
{
    /// <summary>
    /// Throws InvalidOperationException when the link is not recognized or is VLESS over xhttp,
    /// otherwise builds the outbound and passes it to the private TUN assembler; tunMtu reaches the
    /// tun inbound unchanged.
    /// </summary>
    public static string BuildTunClientConfig(string shareLink, int tunMtu = 9000, VpnRoutingProfile routingProfile = VpnRoutingProfile.RussiaServices, VpnAppFilter? appFilter = null)
    {
        if (!ShareLinkParser.TryParse(shareLink, out var type, out var model))
        {
            throw new InvalidOperationException("Неверный формат ссылки (нужен vless://, vmess://, trojan://, hysteria2:// или hy2://).");
        }

        // The transport is compared case-insensitively, so "XHTTP" is refused as well, and the
        // check runs before any outbound is built.
        if (type == ProxyLinkType.Vless && model is VlessParsedLink vlessCheck
            && string.Equals(vlessCheck.Transport, "xhttp", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("XHTTP (splithttp) в локальном sing-box не поддерживается. Выберите HTTPUpgrade или другой тип ссылки.");
        }

        // Every builder in this switch tags its result "proxy", which the route rules, the route
        // final value and the DNS detours all target.
        var outbound = type switch
        {
            ProxyLinkType.Vless => BuildVlessOutbound((VlessParsedLink)model!),
            ProxyLinkType.Hysteria2 => BuildHysteria2Outbound((Hysteria2ParsedLink)model!),
            ProxyLinkType.Hysteria => BuildHysteriaV1Outbound((HysteriaParsedLink)model!),
            ProxyLinkType.Vmess => BuildVmessOutbound((VmessParsedLink)model!),
            ProxyLinkType.Trojan => BuildTrojanOutbound((TrojanParsedLink)model!),
            _ => throw new InvalidOperationException("Не поддерживаемый тип ссылки."),
        };

        // The empty collection means BuildTunRouteSection adds no always-direct process_name rule.
        return BuildTunClientConfig(outbound, tunMtu, routingProfile, appFilter, []);
    }

    /// <summary>
    /// Конфиг TUN-клиента: outbound идёт через локальный мостовой SOCKS.
    /// </summary>
    public static string BuildTunClientConfigViaLocalSocks(
        string socksHost,
        int socksPort,
        int tunMtu = 9000,
        VpnRoutingProfile routingProfile = VpnRoutingProfile.RussiaServices,
        VpnAppFilter? appFilter = null,
        IReadOnlyList<string>? alwaysDirect = null)
    {
        // The SOCKS outbound keeps the tag "proxy", so the same rules, final target and DNS
        // detours work whatever sits behind the local bridge.
        var outbound = new JsonObject
        {
            ["type"] = "socks",
            ["tag"] = "proxy",
            ["server"] = socksHost,
            ["server_port"] = socksPort,
        };
        // A null alwaysDirect becomes an empty list, which adds no process_name rule.
        return BuildTunClientConfig(outbound, tunMtu, routingProfile, appFilter, alwaysDirect ?? []);
    }

    /// <summary>
    /// Same parsing and outbound choice as the TUN overload, but the result is a config that
    /// listens on localPort instead of taking over routing.
    /// </summary>
    public static string BuildClientConfig(string shareLink, int localPort, VpnRoutingProfile routingProfile = VpnRoutingProfile.RussiaServices)
    {
        if (!ShareLinkParser.TryParse(shareLink, out var type, out var model))
        {
            throw new InvalidOperationException("Неверный формат ссылки (нужен vless://, vmess://, trojan://, hysteria2:// или hy2://).");
        }

        var outbound = type switch
        {
            ProxyLinkType.Vless => BuildVlessOutbound((VlessParsedLink)model!),
            ProxyLinkType.Hysteria2 => BuildHysteria2Outbound((Hysteria2ParsedLink)model!),
            ProxyLinkType.Hysteria => BuildHysteriaV1Outbound((HysteriaParsedLink)model!),
            ProxyLinkType.Vmess => BuildVmessOutbound((VmessParsedLink)model!),
            ProxyLinkType.Trojan => BuildTrojanOutbound((TrojanParsedLink)model!),
            _ => throw new InvalidOperationException("Не поддерживаемый тип ссылки."),
        };

        return BuildLocalProxyClientConfig(outbound, localPort, routingProfile);
    }

    private static string BuildLocalProxyClientConfig(JsonObject outbound, int localPort, VpnRoutingProfile routingProfile)
    {
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "error", ["timestamp"] = true, ["output"] = StringTable.SingboxLogOutput() },
            ["dns"] = BuildTunDnsSection(routingProfile),
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    // The tag from LocalInboundTag is reused by the first rule from
                    // BuildRouteRules, so the two must stay equal or sniffing is never applied.
                    ["type"] = StringTable.LocalInboundType(),
                    ["tag"] = StringTable.LocalInboundTag(),
                    [StringTable.ListenKey()] = StringTable.LoopbackAddress(),
                    [StringTable.ListenPortKey()] = localPort,
                    ["sniff"] = true,
                    [StringTable.SniffOverrideDestinationKey()] = true,
                },
            },
            ["outbounds"] = new JsonArray
            {
                outbound,
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" },
                new JsonObject { ["type"] = "block", ["tag"] = "block" },
            },
            ["route"] = new JsonObject
            {
                ["rules"] = BuildRouteRules(StringTable.LocalInboundTag(), routingProfile),
                ["final"] = "proxy",
                ["auto_detect_interface"] = true,
                [StringTable.DefaultDomainResolverKey()] = "dns-local",
            },
        };

        return JsonNodeWriter.ToIndentedJson(config);
    }

    /// <summary>
    /// Builds the DNS block used by both assemblers. Without RussiaServices the servers are
    /// dns-local, dns-proxy, the backup server and the virtual server, in that order;
    /// RussiaServices puts dns-direct in front of them. Queries that match no rule go to dns-proxy,
    /// and answers are limited to IPv4.
    /// </summary>
    private static JsonObject BuildTunDnsSection(VpnRoutingProfile routingProfile)
    {
        // The "dns-proxy" and backup servers are reached through the "proxy" detour. Their queries
        // therefore leave through the tunnel, not the local network. "dns-local" is the system's
        // resolver: it resolves the proxy server's own name, which cannot wait for the proxy.
        var servers = new JsonArray
        {
            new JsonObject { ["type"] = "local", ["tag"] = "dns-local" },
            new JsonObject
            {
                ["type"] = StringTable.DnsServerType(),
                ["tag"] = "dns-proxy",
                ["server"] = "1.1.1.1",
                ["server_port"] = 443,
                ["path"] = StringTable.DnsQueryPath(),
                ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = StringTable.ProxyDnsServerName() },
                ["detour"] = "proxy",
            },
            new JsonObject
            {
                ["type"] = StringTable.DnsServerType(),
                ["tag"] = StringTable.BackupDnsTag(),
                ["server"] = StringTable.BackupDnsServer(),
                ["server_port"] = 443,
                ["path"] = StringTable.DnsQueryPath(),
                ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = StringTable.BackupDnsServerName() },
                ["detour"] = "proxy",
            },
            new JsonObject
            {
                ["type"] = StringTable.VirtualDnsTag(),
                ["tag"] = StringTable.VirtualDnsTag(),
                [StringTable.VirtualDnsRangeKey()] = StringTable.VirtualDnsRange(),
            },
        };
        // sing-box checks DNS rules in order and uses the first match, so the suffix rule must be
        // added before the virtual-server rule.
        var rules = new JsonArray();

        if (routingProfile == VpnRoutingProfile.RussiaServices)
        {
            // dns-direct uses the "direct" detour, so names under the listed suffixes are resolved
            // outside the tunnel; Insert(0) places it first in the server list.
            servers.Insert(0, new JsonObject
            {
                ["type"] = StringTable.DnsServerType(),
                ["tag"] = "dns-direct",
                ["server"] = StringTable.DirectDnsServer(),
                ["server_port"] = 443,
                ["path"] = StringTable.DnsQueryPath(),
                ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = StringTable.DirectDnsServerName() },
                ["detour"] = "direct",
            });
            // This is the only rule that names dns-direct, and both are created only for
            // RussiaServices, so other profiles never refer to a missing server.
            rules.Add(new JsonObject
            {
                ["domain_suffix"] = new JsonArray(
                    ".ru",
                    ".su",
                    ".рф",
                    StringTable.DirectDomainSuffix4(),
                    StringTable.DirectDomainSuffix5(),
                    StringTable.DirectDomainSuffix6(),
                    StringTable.DirectDomainSuffix7(),
                    StringTable.DirectDomainSuffix8(),
                    StringTable.DirectDomainSuffix9(),
                    StringTable.DirectDomainSuffix10(),
                    StringTable.DirectDomainSuffix11(),
                    StringTable.DirectDomainSuffix12(),
                    StringTable.DirectDomainSuffix13(),
                    StringTable.DirectDomainSuffix14()),
                ["server"] = "dns-direct",
            });
        }

        // Added last, so a name already matched by the suffix rule is answered by dns-direct;
        // remaining queries of the two listed types go to the virtual server, with 1 under the
        // VirtualDnsTtlKey key.
        rules.Add(new JsonObject
        {
            [StringTable.VirtualDnsQueryTypeKey()] = new JsonArray(StringTable.VirtualDnsQueryType1(), StringTable.VirtualDnsQueryType2()),
            ["server"] = StringTable.VirtualDnsTag(),
            [StringTable.VirtualDnsTtlKey()] = 1,
        });

        // Any query that no rule matches goes to dns-proxy and therefore through the tunnel.
        return new JsonObject
        {
            ["servers"] = servers,
            ["rules"] = rules,
            ["final"] = "dns-proxy",
            ["strategy"] = "ipv4_only",
            ["independent_cache"] = true,
        };
    }

    /// <summary>
    /// Rule list for the local-listener config: sniff, DNS hijack, proxied CIDRs, direct CIDRs,
    /// then the helper rules. Unlike the TUN list it has no rule for the virtual DNS range, so
    /// those addresses reach final "proxy" unless an appended rule matches first.
    /// </summary>
    private static JsonArray BuildRouteRules(string inboundTag, VpnRoutingProfile routingProfile)
    {
        // Sniffing comes first so later rules can match the sniffed domain, and hijack-dns hands
        // DNS traffic to the dns section before any outbound rule sees it.
        var rules = new JsonArray
        {
            new JsonObject { [StringTable.InboundKey()] = inboundTag, ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
            new JsonObject
            {
                ["ip_cidr"] = new JsonArray(StringTable.ProxiedCidr1(), StringTable.ProxiedCidr2(), StringTable.ProxiedCidr3(), StringTable.ProxiedCidr4()),
                ["outbound"] = "proxy",
            },
            new JsonObject
            {
                ["ip_cidr"] = new JsonArray(StringTable.DirectCidr1(), StringTable.DirectCidr2()),
                ["outbound"] = "direct",
            },
        };

        // Appended after the CIDR rules, so the proxied CIDRs still win over these profile rules.
        if (routingProfile == VpnRoutingProfile.RussiaServices)
        {
            RuClientDirectRules.AppendSingBoxRules(rules);
        }

        // Added for every profile and placed after all other rules here, so an earlier match takes
        // precedence over it.
        LocalAppNetworkBypass.AppendSingBoxDirectRules(rules);

        return rules;
    }

    /// <summary>
    /// A filter counts only when IsActive is true; an inactive one behaves like none. With
    /// OnlySelected, final becomes "direct", so only the listed apps, the proxied CIDRs and the
    /// rules that name "proxy" use the tunnel; with any other mode or no filter, unmatched traffic
    /// goes to "proxy".
    /// </summary>
    private static string BuildTunClientConfig(
        JsonObject outbound,
        int tunMtu,
        VpnRoutingProfile routingProfile,
        VpnAppFilter? appFilter,
        IReadOnlyList<string> alwaysDirect)
    {
        var filter = appFilter is { IsActive: true } ? appFilter : null;

        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "error", ["timestamp"] = true, ["output"] = StringTable.SingboxLogOutput() },
            ["dns"] = BuildTunDnsSection(routingProfile),
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    // auto_route and strict_route let sing-box take over the system routes for
                    // this interface; the interface name comes from NetworkToolPaths so other code
                    // can find the same adapter.
                    ["type"] = "tun",
                    ["tag"] = "tun-in",
                    ["interface_name"] = NetworkToolPaths.VpnTunInterfaceName,
                    ["address"] = new JsonArray { StringTable.TunInterfaceAddress() },
                    ["mtu"] = tunMtu,
                    [StringTable.TunOptionKey()] = StringTable.TunOptionValue(),
                    [StringTable.TunListKey()] = new JsonArray { StringTable.TunListEntry() },
                    ["auto_route"] = true,
                    ["strict_route"] = true,
                    ["stack"] = "mixed",
                },
            },
            ["outbounds"] = new JsonArray
            {
                outbound,
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" },
                new JsonObject { ["type"] = "block", ["tag"] = "block" },
            },
            ["route"] = new JsonObject
            {
                ["rules"] = BuildTunRouteSection(
                    "tun-in",
                    routingProfile,
                    filter,
                    alwaysDirect),
                ["final"] = filter?.Mode == VpnAppFilterMode.OnlySelected ? "direct" : "proxy",
                ["auto_detect_interface"] = true,
                [StringTable.DefaultDomainResolverKey()] = "dns-local",
            },
        };

        return JsonNodeWriter.ToIndentedJson(config);
    }

    /// <summary>
    /// Order decides the outcome, as the first matching rule wins. Example: ExceptSelected with
    /// apps ["a.exe"] and alwaysDirect ["b.exe"] yields sniff, hijack-dns, b.exe to direct, a.exe
    /// to direct, virtual range to proxy, proxied CIDRs to proxy, direct CIDRs to direct, then the
    /// helper rules, with final "proxy".
    /// </summary>
    private static JsonArray BuildTunRouteSection(
        string inboundTag,
        VpnRoutingProfile routingProfile,
        VpnAppFilter? filter = null,
        IReadOnlyList<string>? alwaysDirect = null)
    {
        JsonArray rules =
        [
            new JsonObject { [StringTable.InboundKey()] = inboundTag, ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
        ];

        // Placed right after the DNS rules, ahead of every CIDR rule, so these processes go direct
        // even for addresses in the proxied CIDRs.
        if (alwaysDirect != null && alwaysDirect.Count > 0)
        {
            rules.Add(new JsonObject
            {
                ["process_name"] = BuildProcessNames(alwaysDirect),
                ["outbound"] = "direct",
            });
        }

        // The excluded apps go direct before any CIDR rule, including the rule for the virtual DNS
        // range.
        if (filter?.Mode == VpnAppFilterMode.ExceptSelected)
        {
            rules.Add(new JsonObject
            {
                ["process_name"] = BuildProcessNames(filter.Apps),
                ["outbound"] = "direct",
            });
        }

        // Skipped for OnlySelected, so with that mode a virtual-range address is proxied only when
        // a later rule, such as the selected-apps rule, sends it to "proxy".
        if (filter?.Mode != VpnAppFilterMode.OnlySelected)
        {
            rules.Add(new JsonObject
            {
                ["ip_cidr"] = new JsonArray(StringTable.VirtualDnsRange()),
                ["outbound"] = "proxy",
            });
        }

        // Proxied CIDRs come before the direct CIDRs, so an address matching both goes to "proxy".
        rules.Add(new JsonObject
        {
            ["ip_cidr"] = new JsonArray(StringTable.ProxiedCidr1(), StringTable.ProxiedCidr2(), StringTable.ProxiedCidr3(), StringTable.ProxiedCidr4()),
            ["outbound"] = "proxy",
        });
        rules.Add(new JsonObject
        {
            ["ip_cidr"] = new JsonArray(StringTable.DirectCidr1(), StringTable.DirectCidr2()),
            ["outbound"] = "direct",
        });

        if (routingProfile == VpnRoutingProfile.RussiaServices)
        {
            RuClientDirectRules.AppendSingBoxRules(rules);
        }

        LocalAppNetworkBypass.AppendSingBoxDirectRules(rules);

        // Added last, so the direct CIDRs, the profile rules and the bypass rules still send a
        // selected app's matching traffic direct before this rule is reached.
        if (filter?.Mode == VpnAppFilterMode.OnlySelected)
        {
            rules.Add(new JsonObject
            {
                ["process_name"] = BuildProcessNames(filter.Apps),
                ["outbound"] = "proxy",
            });
        }

        return rules;
    }

    /// <summary>Имена процессов для sing-box rule <c>process_name</c> (список из нескольких имён).</summary>
    private static JsonArray BuildProcessNames(IEnumerable<string> apps) =>
        new(apps.Select(static app => (JsonNode?)JsonValue.Create(app)).ToArray());

    /// <summary>
    /// Without flow, packet_encoding is set to xudp; with flow, only flow is written.
    /// </summary>
    private static JsonObject BuildVlessOutbound(VlessParsedLink v)
    {
        var o = new JsonObject
        {
            ["type"] = "vless",
            ["tag"] = "proxy",
            ["server"] = v.Host,
            ["server_port"] = v.Port,
            ["uuid"] = v.Uuid,
        };

        if (string.IsNullOrWhiteSpace(v.Flow))
        {
            o["packet_encoding"] = "xudp";
        }
        else
        {
            o["flow"] = v.Flow;
        }

        ApplySingBoxTransport(o, v.Transport, v.Path, v.HostHeader);

        // Lowercasing lets "REALITY" or "TLS" match here and keeps the exact "reality" comparison
        // in BuildTlsObject working; any other value builds no tls object. SNI falls back to the
        // host.
        var sec = v.Security.ToLowerInvariant();
        if (sec is "tls" or "reality")
        {
            o["tls"] = BuildTlsObject(v.Sni ?? v.Host, v.Alpn, v.Fingerprint, sec, v.PublicKey, v.ShortId);
        }

        return o;
    }

    private static JsonObject BuildHysteria2Outbound(Hysteria2ParsedLink h)
    {
        var o = new JsonObject
        {
            ["type"] = "hysteria2",
            ["tag"] = "proxy",
            ["server"] = h.Host,
            ["password"] = h.Password,
        };

        // Example: "443, 20000-30000" gives server_ports ["443", "20000:30000"] and no
        // server_port; blank input leaves the single server_port.
        var hopPorts = BuildHysteria2ServerPorts(h.PortHopping);
        if (hopPorts is { Count: > 0 })
        {
            o["server_ports"] = hopPorts;
            // The hop interval is written only together with server_ports.
            ApplyHysteria2HopInterval(o, h.HopInterval);
        }
        else
        {
            o["server_port"] = h.Port;
        }

        // The nullable pattern skips both null and non-positive values, so 0 writes no bandwidth
        // field.
        if (h.UpMbps is > 0)
        {
            o["up_mbps"] = h.UpMbps.Value;
        }

        if (h.DownMbps is > 0)
        {
            o["down_mbps"] = h.DownMbps.Value;
        }

        if (!string.IsNullOrWhiteSpace(h.ObfsPassword))
        {
            var obfsType = string.IsNullOrWhiteSpace(h.ObfsType) ? "salamander" : h.ObfsType;
            o["obfs"] = new JsonObject
            {
                ["type"] = obfsType,
                ["password"] = h.ObfsPassword,
            };
        }

        o["tls"] = BuildHysteria2Tls(h);
        return o;
    }

    private static JsonArray? BuildHysteria2ServerPorts(string? portHopping)
    {
        if (string.IsNullOrWhiteSpace(portHopping))
        {
            return null;
        }

        // Empty pieces and surrounding spaces are dropped, so "443,,  " yields just "443".
        var parts = portHopping.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var arr = new JsonArray();
        foreach (var part in parts)
        {
            if (part.Contains('-', StringComparison.Ordinal))
            {
                // Each dash in the piece becomes a colon, the range separator written to
                // server_ports.
                var normalized = part.Replace('-', ':');
                arr.Add(normalized);
            }
            else
            {
                arr.Add(part);
            }
        }

        // If every piece was empty, null is returned and the caller falls back to server_port.
        return arr.Count > 0 ? arr : null;
    }

    private static void ApplyHysteria2HopInterval(JsonObject outbound, string? hopInterval)
    {
        if (string.IsNullOrWhiteSpace(hopInterval))
        {
            return;
        }

        // A range such as "10-30" gives hop_interval 10s and hop_interval_max 30s. If the range is invalid, for example
        // "30-10" or "0-5", int.TryParse on the whole string fails, so no interval is set.
        if (hopInterval.Contains('-', StringComparison.Ordinal))
        {
            var parts = hopInterval.Split('-', 2, StringSplitOptions.TrimEntries);
            // Split with a limit of 2 turns "10-30-50" into "10" and "30-50"; the second part
            // fails to parse, and the single-value branch below fails too, so nothing is set.
            if (parts.Length == 2 && int.TryParse(parts[0], out var min) && int.TryParse(parts[1], out var max) && min > 0 && max >= min)
            {
                outbound["hop_interval"] = $"{min}s";
                outbound["hop_interval_max"] = $"{max}s";
                return;
            }
        }

        // A single value such as "15" sets the interval, "15s". Zero, negative or unparsable
        // values leave the interval unset.
        if (int.TryParse(hopInterval, out var seconds) && seconds > 0)
        {
            outbound["hop_interval"] = $"{seconds}s";
        }
    }

    private static JsonObject BuildHysteria2Tls(Hysteria2ParsedLink h)
    {
        // Hysteria2 TLS uses the ALPN from StringTable, no uTLS fingerprint and the link's
        // insecure flag.
        var tls = BuildTlsObject(h.Sni ?? h.Host, StringTable.Hysteria2Alpn(), null, "tls", null, null, h.Insecure);
        if (!string.IsNullOrWhiteSpace(h.PinSha256))
        {
            // The certificate pin is added only when the link carries one.
            tls["certificate_public_key_sha256"] = h.PinSha256;
        }

        return tls;
    }

    private static JsonObject BuildHysteriaV1Outbound(HysteriaParsedLink h)
    {
        // Hysteria v1 writes the link's Auth under auth_str.
        var o = new JsonObject
        {
            ["type"] = "hysteria",
            ["tag"] = "proxy",
            ["server"] = h.Host,
            ["server_port"] = h.Port,
            ["auth_str"] = h.Auth,
        };

        // Bandwidth values are strings here; ones that are not integers are dropped silently
        // instead of failing the build.
        if (!string.IsNullOrWhiteSpace(h.UpMbps) && int.TryParse(h.UpMbps, out var up))
        {
            o["up_mbps"] = up;
        }

        if (!string.IsNullOrWhiteSpace(h.DownMbps) && int.TryParse(h.DownMbps, out var down))
        {
            o["down_mbps"] = down;
        }

        if (!string.IsNullOrWhiteSpace(h.Obfs))
        {
            o["obfs"] = h.Obfs;
        }

        // The link's protocol (udp, faketcp, wechat-video) has no sing-box field: sing-box speaks
        // hysteria over UDP only and refuses unknown keys.
        o["tls"] = BuildTlsObject(h.Sni ?? h.Host, null, null, "tls", null, null, h.Insecure);
        return o;
    }

    private static JsonObject BuildVmessOutbound(VmessParsedLink v)
    {
        // Cipher selection is always "auto"; alter_id is copied from the link as is.
        var o = new JsonObject
        {
            ["type"] = "vmess",
            ["tag"] = "proxy",
            ["server"] = v.Host,
            ["server_port"] = v.Port,
            ["uuid"] = v.Uuid,
            ["security"] = "auto",
            ["alter_id"] = v.AlterId,
        };

        ApplySingBoxTransport(o, v.Network, v.Path, v.HostHeader);
        if (v.Tls)
        {
            // VMess TLS always requests the chrome uTLS fingerprint and sets no ALPN.
            o["tls"] = BuildTlsObject(v.Sni ?? v.Host, null, "chrome", "tls", null, null);
        }

        return o;
    }

    private static JsonObject BuildTrojanOutbound(TrojanParsedLink t)
    {
        // Trojan always gets a tls object, with the fingerprint defaulting to chrome when the link
        // has none.
        var o = new JsonObject
        {
            ["type"] = "trojan",
            ["tag"] = "proxy",
            ["server"] = t.Host,
            ["server_port"] = t.Port,
            ["password"] = t.Password,
            ["tls"] = BuildTlsObject(t.Sni ?? t.Host, t.Alpn, t.Fingerprint ?? "chrome", "tls", null, null, t.Insecure),
        };

        return o;
    }

    private static void ApplySingBoxTransport(JsonObject outbound, string network, string? path, string? hostHeader)
    {
        var n = network.ToLowerInvariant();
        // Other networks, for example "tcp" or "grpc", return without writing any transport
        // object.
        if (n is not ("ws" or "websocket" or "http" or "httpupgrade"))
        {
            return;
        }

        // "websocket" is written as "ws"; the other accepted names are kept as lowercased.
        var transport = new JsonObject
        {
            ["type"] = n == "websocket" ? "ws" : n,
        };

        if (!string.IsNullOrWhiteSpace(path))
        {
            transport["path"] = path;
        }

        if (!string.IsNullOrWhiteSpace(hostHeader))
        {
            // A non-blank host header is sent as an HTTP Host header on the transport.
            transport["headers"] = new JsonObject { ["Host"] = hostHeader };
        }

        outbound["transport"] = transport;
    }

    /// <summary>
    /// Builds the outbound tls object; the flags and blocks below are added only when their inputs
    /// are present, and Reality without its keys throws instead of producing a partial config.
    /// </summary>
    private static JsonObject BuildTlsObject(
        string serverName,
        string? alpn,
        string? fingerprint,
        string security,
        string? publicKey,
        string? shortId,
        bool insecure = false)
    {
        var tls = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = serverName,
        };

        if (insecure)
        {
            tls["insecure"] = true;
        }

        // Example: "h2, http/1.1" becomes ["h2", "http/1.1"]; empty entries are dropped.
        if (!string.IsNullOrWhiteSpace(alpn))
        {
            var arr = new JsonArray();
            foreach (var a in alpn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                arr.Add(a);
            }

            tls["alpn"] = arr;
        }

        // A blank fingerprint gives null here, so no utls block is written.
        var fp = NormalizeFingerprintForSingbox(fingerprint);
        if (!string.IsNullOrWhiteSpace(fp))
        {
            tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = fp };
        }

        // The comparison is exact; callers pass a lowercased security value or the literal "tls".
        if (security == "reality")
        {
            if (string.IsNullOrWhiteSpace(publicKey) || string.IsNullOrWhiteSpace(shortId))
            {
                throw new InvalidOperationException("Для Reality нужны public_key и sid в ссылке.");
            }

            tls["reality"] = new JsonObject
            {
                ["enabled"] = true,
                ["public_key"] = publicKey,
                ["short_id"] = shortId,
            };
        }

        return tls;
    }

    /// <summary>sing-box: нормализация отпечатка uTLS; неизвестные и случайные значения заменяются на <c>chrome</c>.</summary>
    private static string? NormalizeFingerprintForSingbox(string? fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            return null;
        }

        // Lowercasing lets mixed-case input such as "CHROME" match the list.
        var fp = fingerprint.ToLowerInvariant();
        if (fp == "chrome"
            || fp == StringTable.SafariFingerprint()
            || fp == StringTable.FirefoxFingerprint()
            || fp == StringTable.AndroidFingerprint()
            || fp == StringTable.ThreeLetterFingerprint()
            || fp == StringTable.EdgeFingerprint()
            || fp == StringTable.QqFingerprint())
        {
            return fp;
        }

        // Every non-blank value not in the list, such as "random", is mapped to "chrome".
        return "chrome";
    }
}
