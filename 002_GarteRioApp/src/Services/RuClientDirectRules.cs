/*
 * Holds the list of domains that are sent to the direct outbound instead of the proxy, and writes
 * it into routing rule arrays for two config formats. AppendSingBoxRules adds a sing-box
 * domain_suffix rule and a domain_keyword rule. AppendXrayRules adds an Xray field rule built from
 * its own matcher list, plus a geoip:ru IP rule. Each method only appends, so the caller chooses
 * where in its rule list these entries sit relative to other rules.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarteRio.App.Services;

/// <summary>
/// Домены для которых трафик идёт напрямую (direct), а не через прокси.
/// </summary>
public static class RuClientDirectRules
{
    /// <summary>
    /// Used only by the sing-box output, where a domain_suffix entry matches the domain and its
    /// subdomains; "vk.com", for example, also covers "m.vk.com". A bare entry such as "kz" matches
    /// every host under that suffix.
    /// </summary>
    public static IReadOnlyList<string> DomainSuffixes { get; } =
    [
        // Яндекс
        "ya.ru",
        "yandex.ru",
        "yastatic.net",
        "yandex.net",
        "yandex.com",
        "yandex.by",
        "yandex.kz",
        "yandex.az",
        "yandex.uz",
        "yanet.com",
        "yandex-team.ru",
        "kz",
        // VK / Mail.ru Group
        "vk.com",
        "vk.ru",
        "vkontakte.ru",
        "userapi.com",
        "vk-cdn.net",
        "vk.me",
        "mail.ru",
        "my.mail.ru",
        "mycdn.me",
        "imgsmail.ru",
        "okcdn.ru",
        "mradx.net",
        // VK Play
        "vkplay.ru",
        "vkplay.net",
        "vkplay.com",
        "vkuservideo.net",
        // Max Messenger
        "max.ru",
        // Сбербанк
        "sberbank.ru",
        "sber.ru",
        "sberbank.com",
        "sberservices.ru",
        "sber-ins.ru",
        "sbermarket.ru",
        "sberdevices.ru",
        "soluty.ru",
        // Т-Банк / Тинькофф
        "tbank.ru",
        "tinkoff.ru",
        "tcsbank.ru",
        "tinkoff.com",
        "t-telecom.ru",
        "rostelecom.ru",
        "tattelecom.ru",
        // Альфа-Банк
        "alfabank.ru",
        "alfa-bank.ru",
        "alfadirect.ru",
        "alfastrah.ru",
        "alfaleasing.ru",
        "alfainsurance.ru",
        // ВТБ / Банк ОТКРЫТИЕ
        "vtb.ru",
        "otkritie.ru",
        "open-finance.ru",
        "btpms.ru",
        // Газпромбанк
        "gazprombank.ru",
    ];

    /// <summary>
    /// These are sing-box domain_keyword entries. They match any domain that contains the word as a
    /// substring, so "gosuslugi" covers every host whose name includes it, with no suffix entry
    /// needed.
    /// </summary>
    public static IReadOnlyList<string> DomainKeywords { get; } =
    [
        "yandex",
        "vkontakte",
        "mailru",
        "sberbank",
        "tinkoff",
        "rostelecom",
        "gosuslugi",
    ];

    /// <summary>
    /// Xray uses this separate list instead of DomainSuffixes, so a new direct domain has to be
    /// added to both lists. The two already differ: this list has entries such as
    /// "domain:sovcombank.ru" and "domain:rshb.ru" that the suffix list lacks, and the keyword
    /// rules have no Xray counterpart. The "domain:" prefix makes Xray match the domain and its
    /// subdomains.
    /// </summary>
    public static IReadOnlyList<string> XrayDomainMatchers { get; } =
    [
        "domain:yastatic.net",
        "domain:glnetlib.ru",
        "domain:glcdn.ru",
        "domain:glcdn.yandex.net",
        "domain:glyandex.ru",
        "domain:yadi.sk",
        "domain:ymusic.ru",
        "domain:mds.yandex.net",
        "domain:yandex.st",
        "domain:yandex.com",
        "domain:yandex.ru",
        "domain:yandex.by",
        "domain:yandex.kz",
        "domain:yandex.az",
        "domain:yandex.uz",
        "domain:yandexcorp.com",
        "domain:vk.com",
        "domain:vk.ru",
        "domain:vkontakte.ru",
        "domain:userapi.com",
        "domain:vk-cdn.net",
        "domain:vk.me",
        "domain:mail.ru",
        "domain:my.mail.ru",
        "domain:mycdn.me",
        "domain:imgsmail.ru",
        "domain:okcdn.ru",
        "domain:mradx.net",
        "domain:vkplay.ru",
        "domain:vkplay.net",
        "domain:vkplay.com",
        "domain:vkuservideo.net",
        "domain:max.ru",
        "domain:sberbank.ru",
        "domain:sber.ru",
        "domain:sberbank.com",
        "domain:sberservices.ru",
        "domain:sber-ins.ru",
        "domain:sbermarket.ru",
        "domain:sberdevices.ru",
        "domain:soluty.ru",
        "domain:tbank.ru",
        "domain:tinkoff.ru",
        "domain:tcsbank.ru",
        "domain:tinkoff.com",
        "domain:t-telecom.ru",
        "domain:rostelecom.ru",
        "domain:tattelecom.ru",
        "domain:alfabank.ru",
        "domain:alfa-bank.ru",
        "domain:alfadirect.ru",
        "domain:alfastrah.ru",
        "domain:alfaleasing.ru",
        "domain:alfainsurance.ru",
        "domain:vtb.ru",
        "domain:otkritie.ru",
        "domain:open-finance.ru",
        "domain:btpms.ru",
        "domain:gazprombank.ru",
        "domain:sovcombank.ru",
        "domain:rshb.ru",
        "domain:rshb-leasing.ru",
        "domain:rshbworld.ru",
        "domain:rshbcard.ru",
    ];

    /// <summary>
    /// Adds exactly two rule objects to the end of the array, suffixes first and keywords second,
    /// both with outbound "direct". Any rules the caller added earlier are evaluated before these.
    /// </summary>
    public static void AppendSingBoxRules(JsonArray rules)
    {
        // Each string is copied into a fresh JsonArray, because a JsonNode can belong to only one
        // parent; a new array per call lets the method be called for several configs.
        var suffixes = new JsonArray();
        foreach (var suffix in DomainSuffixes)
            suffixes.Add(suffix);
        rules.Add(new JsonObject
        {
            ["domain_suffix"] = suffixes,
            ["outbound"] = "direct"
        });

        var keywords = new JsonArray();
        foreach (var keyword in DomainKeywords)
            keywords.Add(keyword);
        rules.Add(new JsonObject
        {
            ["domain_keyword"] = keywords,
            ["outbound"] = "direct"
        });
    }

    /// <summary>
    /// Adds exactly two field rules to the end of the array: the domain matchers first, then an IP
    /// rule.
    /// </summary>
    public static void AppendXrayRules(JsonArray rules)
    {
        var domains = new JsonArray();
        foreach (var matcher in XrayDomainMatchers)
            domains.Add(matcher);
        rules.Add(new JsonObject
        {
            ["type"] = "field",
            ["domain"] = domains,
            ["outboundTag"] = "direct"
        });

        // "geoip:ru" relies on the Xray geoip data file to resolve Russian address ranges. Unlike
        // the sing-box output, this also sends traffic direct when it is matched by destination IP
        // rather than by domain.
        rules.Add(new JsonObject
        {
            ["type"] = "field",
            ["ip"] = new JsonArray("geoip:ru"),
            ["outboundTag"] = "direct"
        });
    }
}
