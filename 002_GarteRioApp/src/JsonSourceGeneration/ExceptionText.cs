/*
 * Builds display text from an exception, putting an optional context string first; context that is
 * null, empty or whitespace is left out.
 */
using System;

namespace JsonSourceGeneration;

internal static class ExceptionText
{
    public static string GetMessage(Exception exception, string? context = null)
    {
        string message = exception.Message;
        if (!string.IsNullOrWhiteSpace(context))
            return context + ": " + message;
        return message;
    }

    public static string GetDetailedMessage(Exception exception, string? context = null)
    {
        // Only one level of inner exception is included. For example, an IOException with context
        // "Save" and no inner exception gives "IOException | Save | " followed by its message.
        var parts = new List<string> { exception.GetType().Name };
        if (!string.IsNullOrWhiteSpace(context))
            parts.Add(context!);
        parts.Add(exception.Message);
        Exception inner = exception.InnerException;
        if (inner != null)
            parts.Add("Inner: " + inner.GetType().Name + ": " + inner.Message);
        return string.Join(" | ", parts);
    }
}
