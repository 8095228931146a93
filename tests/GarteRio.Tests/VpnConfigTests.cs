using System.Text.Json.Nodes;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using Xunit;
using static GarteRio.Tests.VpnLinksTests;

namespace GarteRio.Tests;

/// <summary>The core configs built from a share link: Xray, sing-box (proxy and TUN), hev-socks5-tunnel.</summary>
public class VpnConfigTests
{
    private static JsonNode Outbound(string json) => JsonNode.Parse(json)!["outbounds"]![0]!;

    [Fact]
    public void XrayConfigCarriesTheVlessServerToTheLocalMixedPort()
    {
        Assert.True(VlessShareLinkParser.TryParse(
            $"vless://{Uuid}@de1.example.net:8443?security=reality&sni=www.example.com&pbk=PUBKEY&sid=ab12&flow=xtls-rprx-vision#DE",
            out var link));
        var config = JsonNode.Parse(XrayVlessConfigBuilder.Build(link, 10808, XrayVlessConfigBuilder.LocalInboundKind.Mixed))!;

        var inbound = config["inbounds"]![0]!;
        Assert.Equal(("127.0.0.1", 10808, "mixed"), ((string)inbound["listen"]!, (int)inbound["port"]!, (string)inbound["protocol"]!));
        var outbound = config["outbounds"]![0]!;
        var server = outbound["settings"]!["vnext"]![0]!;
        Assert.Equal(("de1.example.net", 8443), ((string)server["address"]!, (int)server["port"]!));
        Assert.Equal(Uuid, (string)server["users"]![0]!["id"]!);
        Assert.Equal("xtls-rprx-vision", (string)server["users"]![0]!["flow"]!);
        var stream = outbound["streamSettings"]!;
        Assert.Equal(("tcp", "reality"), ((string)stream["network"]!, (string)stream["security"]!));
        Assert.Equal(("www.example.com", "PUBKEY", "ab12"),
            ((string)stream["realitySettings"]!["serverName"]!, (string)stream["realitySettings"]!["publicKey"]!, (string)stream["realitySettings"]!["shortId"]!));
        // The catch-all rule sends the local inbound to the proxy.
        var last = config["routing"]!["rules"]!.AsArray().Last()!;
        Assert.Equal("in-mix", (string)last[StringTable.jnh()]![0]!);
    }

    [Fact]
    public void XrayRealityWithoutKeysIsRefused()
    {
        Assert.True(VlessShareLinkParser.TryParse($"vless://{Uuid}@h.example:443?security=reality&sni=s", out var link));
        Assert.Throws<InvalidOperationException>(() =>
            XrayVlessConfigBuilder.Build(link, 10901, XrayVlessConfigBuilder.LocalInboundKind.Socks));
    }

    [Fact]
    public void SingBoxProxyConfigCarriesTheServerAndListensOnTheLocalPort()
    {
        var link = Vmess($$"""{"add":"de1.example.net","port":"8443","id":"{{Uuid}}","net":"ws","path":"/ws","host":"cdn.example.com","tls":"tls","sni":"www.example.com"}""");
        var config = JsonNode.Parse(SingBoxConfigBuilder.BuildClientConfig(link, 10808))!;

        var inbound = config["inbounds"]![0]!;
        Assert.Equal(StringTable.LocalInboundType(), (string)inbound["type"]!);
        Assert.Equal(10808, (int)inbound[StringTable.ListenPortKey()]!);
        var o = config["outbounds"]![0]!;
        Assert.Equal(("vmess", "proxy", "de1.example.net", 8443, Uuid),
            ((string)o["type"]!, (string)o["tag"]!, (string)o["server"]!, (int)o["server_port"]!, (string)o["uuid"]!));
        Assert.Equal(("ws", "/ws", "cdn.example.com"),
            ((string)o["transport"]!["type"]!, (string)o["transport"]!["path"]!, (string)o["transport"]!["headers"]!["Host"]!));
        Assert.Equal("www.example.com", (string)o["tls"]!["server_name"]!);
        Assert.Equal("proxy", (string)config["route"]!["final"]!);
    }

    [Fact]
    public void SingBoxTunConfigAppliesThePerAppFilter()
    {
        const string link = "hysteria2://secret@de1.example.net:8443?sni=www.example.com&obfs-password=ob#DE";
        var only = JsonNode.Parse(SingBoxConfigBuilder.BuildTunClientConfig(link, 1400,
            VpnRoutingProfile.GlobalProxy, new VpnAppFilter(VpnAppFilterMode.OnlySelected, ["Telegram.exe", "chrome.exe"])))!;

        var tun = only["inbounds"]![0]!;
        Assert.Equal(("tun", 1400), ((string)tun["type"]!, (int)tun["mtu"]!));
        var o = Outbound(only.ToJsonString());
        Assert.Equal(("hysteria2", "de1.example.net", 8443, "secret", "www.example.com"),
            ((string)o["type"]!, (string)o["server"]!, (int)o["server_port"]!, (string)o["password"]!, (string)o["tls"]!["server_name"]!));
        Assert.Equal(("salamander", "ob"), ((string)o["obfs"]!["type"]!, (string)o["obfs"]!["password"]!));
        Assert.Equal("direct", (string)only["route"]!["final"]!);
        // The server's own name is resolved without going through the proxy.
        var resolver = (string)only["route"]![StringTable.DefaultDomainResolverKey()]!;
        Assert.Null(only["dns"]!["servers"]!.AsArray().Single(s => (string)s!["tag"]! == resolver)!["detour"]);
        var appRule = only["route"]!["rules"]!.AsArray().Last()!;
        Assert.Equal(("Telegram.exe", "chrome.exe", "proxy"),
            ((string)appRule["process_name"]![0]!, (string)appRule["process_name"]![1]!, (string)appRule["outbound"]!));

        var except = JsonNode.Parse(SingBoxConfigBuilder.BuildTunClientConfig(link, 9000,
            VpnRoutingProfile.GlobalProxy, new VpnAppFilter(VpnAppFilterMode.ExceptSelected, ["game.exe"])))!;
        Assert.Equal("proxy", (string)except["route"]!["final"]!);
        Assert.Contains(except["route"]!["rules"]!.AsArray(),
            r => r!["process_name"]?[0]?.GetValue<string>() == "game.exe" && (string)r["outbound"]! == "direct");

        // An inactive filter (no apps) routes everything through the proxy.
        var none = JsonNode.Parse(SingBoxConfigBuilder.BuildTunClientConfig(link, 9000,
            VpnRoutingProfile.GlobalProxy, new VpnAppFilter(VpnAppFilterMode.OnlySelected, [])))!;
        Assert.Equal("proxy", (string)none["route"]!["final"]!);
    }

    [Fact]
    public void TunViaLocalSocksAndHevTunnelReachTheXraySocksPort()
    {
        var config = JsonNode.Parse(SingBoxConfigBuilder.BuildTunClientConfigViaLocalSocks(
            "127.0.0.1", 10901, 9000, VpnRoutingProfile.GlobalProxy,
            new VpnAppFilter(VpnAppFilterMode.OnlySelected, ["Telegram.exe"]), ["xray.exe"]))!;
        var o = Outbound(config.ToJsonString());
        Assert.Equal(("socks", "proxy", "127.0.0.1", 10901), ((string)o["type"]!, (string)o["tag"]!, (string)o["server"]!, (int)o["server_port"]!));
        var rules = config["route"]!["rules"]!.AsArray();
        Assert.Contains(rules, r => r!["process_name"]?[0]?.GetValue<string>() == "xray.exe" && (string)r["outbound"]! == "direct");

        var yaml = HevSocks5TunnelConfigBuilder.Build(10901);
        Assert.Contains("socks5:\n  port: 10901\n  address: 127.0.0.1\n", yaml.Replace("\r\n", "\n"));
    }

    [Fact]
    public void RussiaServicesProfileAddsTheDirectRules()
    {
        var link = $"vless://{Uuid}@h.example:443?security=tls&sni=s.example";
        var ru = JsonNode.Parse(SingBoxConfigBuilder.BuildClientConfig(link, 10808, VpnRoutingProfile.RussiaServices))!["route"]!["rules"]!.AsArray();
        var global = JsonNode.Parse(SingBoxConfigBuilder.BuildClientConfig(link, 10808, VpnRoutingProfile.GlobalProxy))!["route"]!["rules"]!.AsArray();
        bool HasRuSuffixes(JsonArray rules) => rules.Any(r => r!["domain_suffix"] is JsonArray a
            && a.Select(x => (string)x!).SequenceEqual(RuClientDirectRules.DomainSuffixes) && (string)r["outbound"]! == "direct");
        Assert.True(HasRuSuffixes(ru));
        Assert.False(HasRuSuffixes(global));

        Assert.True(VlessShareLinkParser.TryParse(link, out var parsed));
        var xray = JsonNode.Parse(XrayVlessConfigBuilder.Build(parsed, 10808, XrayVlessConfigBuilder.LocalInboundKind.Mixed))!;
        Assert.Contains(xray["routing"]!["rules"]!.AsArray(), r => r!["ip"]?[0]?.GetValue<string>() == "geoip:ru");
    }

    [Fact]
    public void SingBoxTransportTypesAreSingBoxNames()
    {
        string TransportType(string type) =>
            (string)Outbound(SingBoxConfigBuilder.BuildClientConfig($"vless://{Uuid}@h.example:443?type={type}&path=/p", 10808))["transport"]!["type"]!;
        Assert.Equal("httpupgrade", TransportType("httpupgrade"));
        Assert.Equal("ws", TransportType("websocket"));
        Assert.Equal("ws", TransportType("ws"));
    }

    [Fact]
    public void Hysteria2HopIntervalUsesTheSingBoxKey()
    {
        var o = Outbound(SingBoxConfigBuilder.BuildClientConfig("hy2://pw@h.example:443?mport=20000-30000&hopInterval=15", 10808));
        Assert.Equal("20000:30000", (string)o["server_ports"]![0]!);
        Assert.Equal("15s", (string)o["hop_interval"]!);
        Assert.Null(o["hop_interval_min"]);
    }

    [Fact]
    public void HysteriaV1OutboundHasOnlySingBoxFields()
    {
        var o = Outbound(SingBoxConfigBuilder.BuildClientConfig(
            "hysteria://h.example:443?protocol=udp&auth=pw&obfs=xplus&obfsParam=obpass&upmbps=10&downmbps=50", 10808));
        Assert.Equal(("hysteria", "pw", 10, 50), ((string)o["type"]!, (string)o["auth_str"]!, (int)o["up_mbps"]!, (int)o["down_mbps"]!));
        Assert.Null(o["protocol"]);
        Assert.Equal("obpass", (string)o["obfs"]!);
    }
}
