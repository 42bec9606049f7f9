using System.Text.RegularExpressions;

namespace QUAVARIO;

/// <summary>Fasst Zeilenumbrüche zu Absätzen zusammen und beginnt nach jeder Frage einen neuen Absatz.</summary>
public static class LiveTextFormatter
{
    public static string Format(string text)
    {
        var normalized = Regex.Replace(text.Trim(), @"\r\n|\r", "\n");
        // Any run of line breaks, with surrounding spaces or tabs, becomes exactly one blank line.
        normalized = Regex.Replace(normalized, @"[ \t]*\n(?:[ \t]*\n)*[ \t]*", "\r\n\r\n");
        // Spaces after a question mark become a paragraph break, so each question ends its
        // paragraph.
        return Regex.Replace(normalized, @"(?<=\?)[ \t]+", "\r\n\r\n");
    }
}
