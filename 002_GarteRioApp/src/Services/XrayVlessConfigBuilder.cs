/*
 * Turns a parsed VLESS link into a complete Xray configuration and returns it as indented JSON
 * text. Build assembles one loopback inbound, four outbounds, a DNS section and a routing table
 * from the private helpers. The class has no fields, so every call builds a fresh object tree. The
 * helpers connect only through string tags such as "proxy", "direct", "block" and the inbound tag,
 * which must match between outbounds and rules. Stream settings come from the link's transport and
 * security fields, and null fields fall back to defaults.
 */
using GarteRio.App.Models;
using GarteRio.Text;
using System.Text.Json.Nodes;

namespace GarteRio.App.Services;

public static class XrayVlessConfigBuilder
{
    /// <summary>
    /// Picks the local inbound's protocol: Mixed emits a "mixed" inbound tagged in-mix, and Socks
    /// emits a SOCKS inbound tagged in-socks.
    /// </summary>
    public enum LocalInboundKind
    {
        Socks,
        Mixed
    }

    /// <summary>
    /// Builds the whole tree in one pass and serializes it, so callers get either a full config or
    /// an exception. The exception comes from the stream settings when a REALITY link lacks its key
    /// or short id. The defaults turn geo routing on and pick RussiaServices, which adds an extra
    /// DNS server and extra direct rules.
    /// </summary>
    public static string Build(
        VlessParsedLink link,
        int localPort,
        LocalInboundKind inboundKind,
        bool useGeoRouting = true,
        VpnRoutingProfile routingProfile = VpnRoutingProfile.RussiaServices)
    {
        // The tag is computed once because it is both the inbound's tag and the match value of the
        // final catch-all routing rule, and the two must stay equal for that rule to match.
        var inboundTag = inboundKind == LocalInboundKind.Mixed ? "in-mix" : "in-socks";

        JsonObject inboundPrimary;
        if (inboundKind == LocalInboundKind.Mixed)
        {
            inboundPrimary = new JsonObject
            {
                ["tag"] = inboundTag,
                ["listen"] = "127.0.0.1",
                ["port"] = localPort,
                ["protocol"] = "mixed",
                ["sniffing"] = BuildSniffing(),
                ["settings"] = new JsonObject()
            };
        }
        else
        {
            inboundPrimary = new JsonObject
            {
                ["tag"] = inboundTag,
                ["listen"] = "127.0.0.1",
                ["port"] = localPort,
                ["protocol"] = "socks",
                ["sniffing"] = BuildSniffing(),
                ["settings"] = new JsonObject
                {
                    ["udp"] = true,
                    ["auth"] = "noauth"
                }
            };
        }

        // Outbound order matters because Xray uses the first outbound when no rule matches, so the
        // VLESS proxy stays at index zero. The fourth outbound's protocol reuses the table entry
        // used as the DNS section's key, and its tag is the target of the first routing rule.
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            [Localization.StringTable.jdl()] = BuildDns(routingProfile),
            ["fakedns"] = new JsonArray
            {
                new JsonObject
                {
                    // The same table value used in this pool entry is matched by the second
                    // routing rule, which sends it to the proxy.
                    [Localization.StringTable.jma()] = Localization.StringTable.jfn(),
                    [Localization.StringTable.jmb()] = 65535
                }
            },
            ["inbounds"] = new JsonArray { inboundPrimary },
            ["outbounds"] = new JsonArray
            {
                BuildVlessOutbound(link),
                new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom", ["settings"] = new JsonObject() },
                new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole", ["settings"] = new JsonObject() },
                new JsonObject
                {
                    ["tag"] = Localization.StringTable.jme(),
                    ["protocol"] = Localization.StringTable.jdl(),
                    ["settings"] = new JsonObject()
                }
            },
            ["routing"] = BuildRouting(inboundTag, useGeoRouting, routingProfile)
        };

        return JsonNodeWriter.ToIndentedJson(root);
    }

    /// <summary>
    /// Each call returns a new object because a JsonNode can have only one parent, so one shared
    /// instance could not sit in two trees.
    /// </summary>
    private static JsonObject BuildSniffing() =>
        new()
        {
            ["enabled"] = true,
            ["destOverride"] = new JsonArray { "http", "tls", "quic", "fakedns" },
            ["routeOnly"] = false,
            [Localization.StringTable.jmj()] = false
        };

    /// <summary>
    /// The server array lists the profile-specific server first, then fakedns, then two
    /// table-provided servers. The nested object under the first key reuses the table values
    /// matched by routing rules three and four, so editing one side means editing the other.
    /// </summary>
    private static JsonObject BuildDns(VpnRoutingProfile routingProfile)
    {
        var servers = new JsonArray();
        // Only for RussiaServices, a server with an eleven-entry list and a boolean flag is
        // prepended, which keeps it ahead of fakedns.
        if (routingProfile == VpnRoutingProfile.RussiaServices)
        {
            servers.Add(new JsonObject
            {
                ["address"] = Localization.StringTable.jmk(),
                [Localization.StringTable.jml()] = new JsonArray
                {
                    Localization.StringTable.izy(),
                    Localization.StringTable.izz(),
                    Localization.StringTable.jaa(),
                    Localization.StringTable.jab(),
                    Localization.StringTable.jac(),
                    Localization.StringTable.jag(),
                    Localization.StringTable.jah(),
                    Localization.StringTable.jai(),
                    Localization.StringTable.jaj(),
                    Localization.StringTable.jbe(),
                    Localization.StringTable.jbf()
                },
                [Localization.StringTable.jmm()] = true
            });
        }

        // fakedns is a bare string entry, which Xray accepts alongside object entries in the same
        // server array.
        servers.Add("fakedns");
        servers.Add(new JsonObject
        {
            ["address"] = Localization.StringTable.jmn(),
            [Localization.StringTable.jmm()] = true
        });
        servers.Add(new JsonObject
        {
            ["address"] = Localization.StringTable.jmo()
        });

        return new JsonObject
        {
            [Localization.StringTable.jmp()] = new JsonObject
            {
                [Localization.StringTable.jfg()] = new JsonArray { Localization.StringTable.jfa(), Localization.StringTable.jmq() },
                [Localization.StringTable.jmr()] = Localization.StringTable.jfa(),
                [Localization.StringTable.jfk()] = new JsonArray { Localization.StringTable.jfj(), Localization.StringTable.jms() },
                [Localization.StringTable.jmt()] = new JsonArray { Localization.StringTable.jfp(), Localization.StringTable.jmu() },
                [Localization.StringTable.jfq()] = new JsonArray { Localization.StringTable.jfp(), Localization.StringTable.jmu() },
                [Localization.StringTable.jmv()] = new JsonArray { Localization.StringTable.jfp(), Localization.StringTable.jmu() }
            },
            [Localization.StringTable.jfv()] = servers,
            [Localization.StringTable.jmw()] = Localization.StringTable.jmx(),
            [Localization.StringTable.jmy()] = true,
            ["tag"] = Localization.StringTable.jmz()
        };
    }

    /// <summary>
    /// Rules are appended in evaluation order, and Xray stops at the first match, so position is
    /// priority. Fixed rules come first, then the optional geo rules, then the app bypass rules,
    /// and last a catch-all on the inbound tag. Every rule carries the same table-provided key and
    /// value in addition to its matcher and outbound tag.
    /// </summary>
    private static JsonObject BuildRouting(string inboundTag, bool useGeoRouting, VpnRoutingProfile routingProfile)
    {
        var rules = new JsonArray();
        // The first rule sends a port and network match to the fourth outbound, whose tag comes
        // from the same table entry.
        rules.Add(new JsonObject
        {
            [Localization.StringTable.itx()] = Localization.StringTable.hia(),
            ["port"] = Localization.StringTable.jna(),
            ["network"] = Localization.StringTable.jnc(),
            [Localization.StringTable.itz()] = Localization.StringTable.jme()
        });
        rules.Add(new JsonObject
        {
            [Localization.StringTable.itx()] = Localization.StringTable.hia(),
            [Localization.StringTable.ixm()] = new JsonArray { Localization.StringTable.jfn() },
            [Localization.StringTable.itz()] = "proxy"
        });
        // These four values are the ones in the DNS section's first array and the value beside it,
        // so matching destinations go to the proxy.
        rules.Add(new JsonObject
        {
            [Localization.StringTable.itx()] = Localization.StringTable.hia(),
            [Localization.StringTable.ixm()] = new JsonArray
            {
                Localization.StringTable.jfa(),
                Localization.StringTable.jmq(),
                Localization.StringTable.jfj(),
                Localization.StringTable.jms()
            },
            [Localization.StringTable.itz()] = "proxy"
        });
        // This rule sends the values shared with the DNS section's last three arrays direct, ahead
        // of any geo rule.
        rules.Add(new JsonObject
        {
            [Localization.StringTable.itx()] = Localization.StringTable.hia(),
            [Localization.StringTable.ixm()] = new JsonArray { Localization.StringTable.jfp(), Localization.StringTable.jmu() },
            [Localization.StringTable.itz()] = "direct"
        });
        rules.Add(new JsonObject
        {
            [Localization.StringTable.itx()] = Localization.StringTable.hia(),
            ["protocol"] = new JsonArray { Localization.StringTable.jnd() },
            [Localization.StringTable.itz()] = "block"
        });

        // With geo routing off, the three geo rules and the profile's extra direct rules are all
        // skipped, so the routing profile then only changes DNS.
        if (useGeoRouting)
        {
            rules.Add(new JsonObject
            {
                [Localization.StringTable.itx()] = Localization.StringTable.hia(),
                [Localization.StringTable.iub()] = new JsonArray { Localization.StringTable.jne() },
                [Localization.StringTable.itz()] = "block"
            });
            rules.Add(new JsonObject
            {
                [Localization.StringTable.itx()] = Localization.StringTable.hia(),
                [Localization.StringTable.ixm()] = new JsonArray { Localization.StringTable.jnf() },
                [Localization.StringTable.itz()] = "direct"
            });
            rules.Add(new JsonObject
            {
                [Localization.StringTable.itx()] = Localization.StringTable.hia(),
                [Localization.StringTable.iub()] = new JsonArray { Localization.StringTable.jng() },
                [Localization.StringTable.itz()] = "direct"
            });

            // Profile rules are appended after the geo rules, so a geo rule wins for any
            // destination both match.
            if (routingProfile == VpnRoutingProfile.RussiaServices)
                RuClientDirectRules.AppendXrayRules(rules);
        }

        // Bypass rules are added whether or not geo routing is on, and always before the catch-all
        // so that they can take effect.
        LocalAppNetworkBypass.AppendXrayDirectRules(rules);

        // Anything that matched no earlier rule and entered through the local inbound is proxied,
        // and inboundTag must equal the tag set in Build.
        rules.Add(new JsonObject
        {
            [Localization.StringTable.itx()] = Localization.StringTable.hia(),
            [Localization.StringTable.jnh()] = new JsonArray { inboundTag },
            [Localization.StringTable.itz()] = "proxy"
        });

        // AsIs matches domain rules against the requested name without resolving it first.
        return new JsonObject
        {
            ["domainStrategy"] = "AsIs",
            ["rules"] = rules
        };
    }

    /// <summary>
    /// Encryption is fixed to "none". Flow is added only when the link has a non-blank value, so
    /// the key is absent rather than empty.
    /// </summary>
    private static JsonObject BuildVlessOutbound(VlessParsedLink link)
    {
        var user = new JsonObject
        {
            ["id"] = link.Uuid,
            ["encryption"] = "none"
        };
        if (!string.IsNullOrWhiteSpace(link.Flow))
        {
            user["flow"] = link.Flow!;
        }

        // "proxy" is the tag the routing rules target, so renaming it here would leave those rules
        // pointing at no outbound.
        return new JsonObject
        {
            ["tag"] = "proxy",
            ["protocol"] = "vless",
            ["settings"] = new JsonObject
            {
                ["vnext"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["address"] = link.Host,
                        ["port"] = link.Port,
                        ["users"] = new JsonArray { user }
                    }
                }
            },
            ["streamSettings"] = BuildStreamSettings(link)
        };
    }

    /// <summary>
    /// The network is normalized first, and the switch may then overwrite it. Both h2 spellings end
    /// as "h2", and a value matched by neither a literal case nor the table entry becomes "tcp"
    /// with empty tcpSettings. Example: transport "WebSocket" normalizes to "ws" and gets
    /// wsSettings.
    /// </summary>
    private static JsonObject BuildStreamSettings(VlessParsedLink link)
    {
        var network = NormalizeNetwork(link.Transport);
        var ss = new JsonObject
        {
            ["network"] = network
        };

        switch (network)
        {
            case "ws":
                ss["wsSettings"] = BuildWsHeaders(link);
                break;
            // A missing path gives an empty service name, and multi mode is always off.
            case "grpc":
                ss["grpcSettings"] = new JsonObject
                {
                    ["serviceName"] = link.Path ?? string.Empty,
                    ["multiMode"] = false
                };
                break;
            case "h2":
            case "http":
                ss["network"] = "h2";
                ss["httpSettings"] = BuildHttpSettings(link);
                break;
            case "xhttp":
                ss["xhttpSettings"] = BuildXhttpSettings(link);
                break;
            // This case compares against a table value at run time, so it is tried after the
            // literal cases and before the tcp fallback.
            case var other when other == Localization.StringTable.jno():
                ss[Localization.StringTable.jnw()] = BuildHttpUpgradeSettings(link);
                break;
            default:
                ss["network"] = "tcp";
                ss["tcpSettings"] = new JsonObject();
                break;
        }

        // The comparison is case-insensitive. Example: "TLS" becomes "tls" and gets tlsSettings,
        // while "none" adds no security key at all.
        var security = link.Security.ToLowerInvariant();
        if (security is "tls" or "reality")
        {
            ss["security"] = security;
            if (security == "tls")
            {
                ss["tlsSettings"] = BuildTlsSettings(link);
            }
            else
            {
                // REALITY needs the server's public key and short id, so a blank value aborts the
                // whole Build rather than emitting a partial config.
                if (string.IsNullOrWhiteSpace(link.PublicKey) || string.IsNullOrWhiteSpace(link.ShortId))
                {
                    throw new InvalidOperationException("VLESS+REALITY requires pbk and sid in the subscription link.");
                }
                // The server name falls back from Sni to HostHeader to Host only on null, so an
                // empty Sni is used as is. spiderX reuses the link path and defaults to "/".
                ss["realitySettings"] = new JsonObject
                {
                    ["fingerprint"] = (link.Fingerprint ?? "chrome").ToLowerInvariant(),
                    ["serverName"] = link.Sni ?? link.HostHeader ?? link.Host,
                    ["publicKey"] = link.PublicKey!,
                    ["shortId"] = link.ShortId!,
                    ["spiderX"] = link.Path ?? "/"
                };
            }
        }

        return ss;
    }

    /// <summary>
    /// Maps aliases to Xray network names, with null meaning tcp, and passes unknown names through
    /// lowercased for the switch to handle. Example: "HTTP" gives "h2" and "WebSocket" gives "ws".
    /// </summary>
    private static string NormalizeNetwork(string? transport)
    {
        var t = (transport ?? "tcp").ToLowerInvariant();
        return t switch
        {
            "ws" => "ws",
            "websocket" => "ws",
            "grpc" => "grpc",
            "http" => "h2",
            "h2" => "h2",
            "xhttp" => "xhttp",
            _ => t
        };
    }

    /// <summary>
    /// HostHeader is preferred over Sni, but the fallback uses ??, so an empty HostHeader blocks
    /// the Sni fallback and the Host header is then omitted. The headers object is always written,
    /// possibly empty.
    /// </summary>
    private static JsonObject BuildWsHeaders(VlessParsedLink link)
    {
        var h = new JsonObject();
        var hostHdr = link.HostHeader ?? link.Sni;
        if (!string.IsNullOrWhiteSpace(hostHdr))
        {
            h["Host"] = hostHdr!;
        }

        return new JsonObject
        {
            ["path"] = link.Path ?? "/",
            ["headers"] = h
        };
    }

    /// <summary>
    /// Unlike the WebSocket case, a blank HostHeader here falls back to Sni. The host array stays
    /// empty when both are blank.
    /// </summary>
    private static JsonObject BuildHttpSettings(VlessParsedLink link)
    {
        var hosts = new JsonArray();
        if (!string.IsNullOrWhiteSpace(link.HostHeader))
        {
            hosts.Add(link.HostHeader!);
        }
        else if (!string.IsNullOrWhiteSpace(link.Sni))
        {
            hosts.Add(link.Sni!);
        }

        return new JsonObject
        {
            ["path"] = link.Path ?? "/",
            ["host"] = hosts
        };
    }

    /// <summary>
    /// Mode defaults to "auto" when blank. extra is parsed as JSON when possible so Xray sees
    /// structured data, and text that fails to parse is kept as a plain string rather than failing
    /// Build.
    /// </summary>
    private static JsonObject BuildXhttpSettings(VlessParsedLink link)
    {
        var s = new JsonObject
        {
            ["path"] = link.Path ?? "/",
            ["mode"] = string.IsNullOrWhiteSpace(link.Mode) ? "auto" : link.Mode!
        };
        if (!string.IsNullOrWhiteSpace(link.Extra))
        {
            try
            {
                s["extra"] = JsonNode.Parse(link.Extra!);
            }
            catch
            {
                s["extra"] = link.Extra!;
            }
        }

        return s;
    }

    /// <summary>
    /// Host falls back from HostHeader to Sni to Host only on null, and it is a single string here
    /// rather than the array used by h2.
    /// </summary>
    private static JsonObject BuildHttpUpgradeSettings(VlessParsedLink link)
    {
        return new JsonObject
        {
            ["path"] = link.Path ?? "/",
            ["host"] = link.HostHeader ?? link.Sni ?? link.Host
        };
    }

    /// <summary>
    /// allowInsecure is fixed to false whatever the link says. The fingerprint defaults to "chrome"
    /// and is lowercased.
    /// </summary>
    private static JsonObject BuildTlsSettings(VlessParsedLink link)
    {
        var s = new JsonObject
        {
            ["serverName"] = link.Sni ?? link.HostHeader ?? link.Host,
            ["allowInsecure"] = false,
            ["fingerprint"] = (link.Fingerprint ?? "chrome").ToLowerInvariant()
        };
        // ALPN is a comma list, split with trimming and with empty parts removed. Example: "h2,
        // http/1.1," gives ["h2","http/1.1"], while ", ," passes the blank check yet yields an
        // empty array that is still written.
        if (!string.IsNullOrWhiteSpace(link.Alpn))
        {
            var alpnArr = new JsonArray();
            foreach (var a in link.Alpn.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                alpnArr.Add(a);
            }
            s["alpn"] = alpnArr;
        }
        return s;
    }
}
