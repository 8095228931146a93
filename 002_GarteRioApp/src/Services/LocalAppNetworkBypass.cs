/*
 * Holds one list of domain suffixes and one of executable names whose traffic should skip the
 * tunnel, and renders them in three formats: a Windows proxy-override string, sing-box route rules
 * and xray routing rules. Both Append methods add their rules at the end of the caller's array.
 * Where they land relative to the caller's other rules therefore depends on when the caller
 * invokes them.
 */
using System.Text.Json.Nodes;

namespace GarteRio.App.Services;

public static class LocalAppNetworkBypass
{
    private static readonly IReadOnlyList<string> DomainSuffixList =
    [
        "gosuslugi.ru",
        "nalog.gov.ru",
        "esia.gosuslugi.ru",
        "service.nalog.ru",
        "ya.ru",
        "yandex.ru",
        "yandex.net",
        "yastatic.net",
        "market.yandex.ru",
        "vtb.ru",
        "vtb.com",
        "online.vtb.ru",
        "sberbank.ru",
        "sberbank.com",
        "sber.ru",
        "sbrf.ru",
        "online.sberbank.ru",
        "mybank.sber.ru",
        "tinkoff.ru",
        "tbank.ru",
        "tcsbank.ru",
        "alfabank.ru",
        "alfa-bank.ru",
        "vk.com",
        "vk.ru",
        "mail.ru",
        "max.ru",
        "vkusvill.ru",
        "wildberries.ru",
        "wb.ru",
        "ozon.ru",
        "ntc.party",
        "rutracker.org"
    ];

    private static readonly IReadOnlyList<string> ProcessNameList =
    [
        "GarteRio.exe",
        "Wmx.exe",
        "XrayTUN.exe",
        "Redsocks2.exe",
        "redsocks2.exe",
        "sing-box.exe",
        "sing-box-helper.exe",
        "psiphon-tunnel-core.exe",
        "consoleclient.exe",
        "goodbyedpi.exe",
        "ByeDPI.exe",
        "byedpi.exe",
        "SpoofDPI.exe",
        "spoof-dpi.exe"
    ];

    public static IReadOnlyList<string> DomainSuffixes => DomainSuffixList;

    public static IReadOnlyList<string> ProcessNames => ProcessNameList;

    /// <summary>
    /// Example: with suffixes "ya.ru" and "vk.com" this yields "&lt;local&gt;;*.ya.ru;*.vk.com";
    /// the &lt;local&gt; entry keeps plain host names off the proxy as well.
    /// </summary>
    public static string WindowsProxyOverride =>
        "<local>;" + string.Join(';', DomainSuffixes.Select(d => "*." + d));

    public static void AppendSingBoxDirectRules(JsonArray rules)
    {
        // The process rule is skipped for an empty list, while the xray method below always adds
        // one.
        if (ProcessNames.Count > 0)
        {
            rules.Add(new JsonObject
            {
                ["process_name"] = new JsonArray(ProcessNames.Select(p => JsonValue.Create(p)).ToArray()),
                ["outbound"] = "direct"
            });
        }

        foreach (var suffix in DomainSuffixes)
        {
            rules.Add(new JsonObject
            {
                ["domain_suffix"] = suffix,
                ["outbound"] = "direct"
            });
        }

        // Private-range addresses also go direct, a rule that only the sing-box output gets.
        rules.Add(new JsonObject
        {
            ["ip_is_private"] = true,
            ["outbound"] = "direct"
        });
    }

    public static void AppendXrayDirectRules(JsonArray rules)
    {
        rules.Add(new JsonObject
        {
            ["type"] = "field",
            ["process"] = new JsonArray(ProcessNames.Select(p => JsonValue.Create(p)).ToArray()),
            ["outboundTag"] = "direct"
        });

        // xray's "domain:" prefix matches the domain and its subdomains, so one entry per suffix
        // is enough.
        var domainRules = new JsonArray();
        foreach (var suffix in DomainSuffixes)
            domainRules.Add("domain:" + suffix);

        rules.Add(new JsonObject
        {
            ["type"] = "field",
            ["domain"] = domainRules,
            ["outboundTag"] = "direct"
        });
    }
}
