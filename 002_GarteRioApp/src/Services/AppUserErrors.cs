/*
 * Turns failures into text for the user. FromException logs an exception and picks a message by
 * its type. API errors go through MapApi to an internal code, and Format looks up that code's
 * message in StringTable. Exceptions matching no known case go through FormatUnknown, which adds a
 * shortened detail from the exception message.
 */
using System.Text.Json;
using GarteRio.Text;

namespace GarteRio.App.Services;

public static class AppUserErrors
{
    public const string Unknown = "AH-E000";
    public const string Network = "AH-N001";
    public const string ValidationInput = "AH-V001";
    public const string ValidationLogin = "AH-V002";
    public const string JsonParse = "AH-J001";

    /// <summary>
    /// Guards are tried top to bottom and the first equal code wins. A code with no match is shown
    /// as the error-code prefix followed by the raw code.
    /// </summary>
    public static string Format(string code) => code switch
    {
        _ when code == StringTable.CodeA1() => StringTable.MessageA1(),
        _ when code == StringTable.CodeA2() => StringTable.MessageA2(),
        _ when code == StringTable.CodeA3() => StringTable.MessageA3(),
        _ when code == StringTable.CodeA4() => StringTable.MessageA4(),
        _ when code == StringTable.CodeA5() => StringTable.MessageA5(),
        _ when code == StringTable.CodeV1() => StringTable.MessageV1(),
        _ when code == StringTable.CodeV2() => StringTable.MessageV2(),
        _ when code == StringTable.CodeV3() => StringTable.MessageV3(),
        _ when code == StringTable.CodeV4() => StringTable.MessageV4(),
        _ when code == StringTable.CodeS1() => StringTable.MessageS1(),
        _ when code == StringTable.CodeP1() => StringTable.MessageP1(),
        _ when code == StringTable.CodeP2() => StringTable.MessageP2(),
        _ when code == StringTable.CodeP3() => StringTable.MessageP3(),
        _ when code == StringTable.CodeD1() => StringTable.MessageD1(),
        _ when code == StringTable.CodeN1() => StringTable.MessageN1(),
        _ when code == StringTable.CodeN2() => StringTable.MessageN2(),
        _ when code == StringTable.CodeJ1() => StringTable.MessageJ1(),
        _ when code == StringTable.CodeE1() => StringTable.MessageE1(),
        _ => StringTable.ErrorCodePrefix() + code
    };

    public static string FromException(Exception ex, string logCategory = "App")
    {
        // Logging runs before classification, so every exception passed here is recorded under
        // logCategory.
        AppSessionLog.Instance.Exception(logCategory, ex);
        // The InvalidOperationException arm that checks for the marker text must stay ahead of the
        // general InvalidOperationException arm. Otherwise those failures would get the
        // unknown-error text instead of the parse code.
        return ex switch
        {
            AlsatroApiException api => Format(MapApi(api)),
            JsonException => Format(StringTable.CodeJ1()),
            NotSupportedException => Format(StringTable.CodeJ1()),
            InvalidOperationException when ex.Message.Contains(StringTable.InvalidOperationMarker(), StringComparison.Ordinal) => Format(StringTable.CodeJ1()),
            InvalidOperationException ioex => FormatUnknown(ioex),
            HttpRequestException => Format(StringTable.CodeN1()),
            TaskCanceledException => Format(StringTable.CodeN1()),
            _ => FormatUnknown(ex)
        };
    }

    public static string FormatUnknown(Exception ex)
    {
        // When there is an inner exception, its message is used in place of the outer one.
        var msg = ShortForUser(ex.InnerException?.Message ?? ex.Message, 140);
        // When shortening leaves nothing, only the generic message is returned, without the detail
        // wrapper.
        return string.IsNullOrEmpty(msg)
            ? Format(StringTable.CodeE1())
            : Format(StringTable.CodeE1()) + StringTable.DetailPrefix() + msg + StringTable.DetailSuffix();
    }

    private static string ShortForUser(string message, int max = 140)
    {
        if (string.IsNullOrWhiteSpace(message))
            return string.Empty;
        var s = message.Replace(StringTable.UserTextSearchFirst(), StringTable.UserTextReplacement())
            .Replace(StringTable.UserTextSearchSecond(), StringTable.UserTextReplacement()).Trim();
        // Longer text keeps max - 1 characters plus the truncation suffix. With max 140, a
        // 200-character message becomes its first 139 characters followed by the suffix.
        return s.Length <= max ? s : s.Substring(0, max - 1) + StringTable.TruncationSuffix();
    }

    public static string MapApi(AlsatroApiException ex)
    {
        // A non-blank API code takes priority over the HTTP status. An unrecognised code falls
        // back to the status prefix plus the number, so a 404 gives the prefix followed by 404.
        if (!string.IsNullOrWhiteSpace(ex.Code))
        {
            var code = ex.Code;
            return code switch
            {
                _ when code == StringTable.ApiCode1() => StringTable.CodeA1(),
                _ when code == StringTable.ApiCode2() => StringTable.CodeD1(),
                _ when code == StringTable.ApiCode3() => StringTable.CodeA2(),
                _ when code == StringTable.ApiCode4() => StringTable.CodeA3(),
                _ when code == StringTable.ApiCode5() => StringTable.CodeA4(),
                _ when code == StringTable.ApiCode6() => StringTable.CodeV3(),
                _ when code == StringTable.ApiCode7() => StringTable.CodeA5(),
                _ when code == StringTable.ApiCode8() => StringTable.CodeS1(),
                _ when code == StringTable.ApiCode9() => StringTable.CodeV4(),
                _ when code == StringTable.ApiCode10() => StringTable.CodeP3(),
                _ when code == StringTable.ApiCode11() => StringTable.CodeP1(),
                _ when code == StringTable.ApiCode12() => StringTable.CodeP2(),
                _ when code == StringTable.ApiCode13() => StringTable.CodeJ1(),
                _ => StringTable.StatusCodePrefix() + ex.StatusCode
            };
        }

        // 503 is listed before >= 500 so it gets its own code, while 500 or 502 get the general
        // server code. Anything below 400 maps to the network code, and 401 and 403 share one
        // code. Other 4xx statuses, such as 404, get the client-error code.
        return ex.StatusCode switch
        {
            503 => StringTable.CodeV4(),
            >= 500 => StringTable.CodeN2(),
            < 400 => StringTable.CodeN1(),
            401 or 403 => StringTable.CodeA2(),
            _ => StringTable.CodeClientError()
        };
    }
}
