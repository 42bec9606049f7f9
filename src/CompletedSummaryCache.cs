/*
 * Caches one conversation summary in memory and returns it only when the transcript, serialized
 * settings, template and model match what it was stored under.
 */
using System.Text.Json;
namespace QUAVARIO;

public sealed class CompletedSummaryCache
{
    private string? transcript;
    private string? configuration;
    private string? reportJson;
    public void Clear() => transcript = configuration = reportJson = null;

    public void Store(string source, AiSettings settings, ReportSections report)
    {
        // Reports that fail these checks are ignored and any earlier entry stays.
        if (!report.IsConversationSummary || report.SourceTranscript != source || report.GeneratorVersion != ConversationSummaryGenerator.Version) return;
        transcript = source;
        // Settings are compared as serialized JSON in Get, so changing any setting invalidates the
        // entry.
        configuration = JsonSerializer.Serialize(settings);
        reportJson = JsonSerializer.Serialize(report);
    }

    public ReportSections? Get(string source, AiSettings settings, string template, string model)
    {
        string expectedModel = settings.DefaultProvider == "OpenAI" ? settings.OpenAiModel : "gpt-realtime";
        if (template != ReportTemplates.SummaryId || model != expectedModel ||
            source != transcript || configuration != JsonSerializer.Serialize(settings) || reportJson is null) return null;
        // A new object is deserialized on every hit, so callers never share one instance.
        return JsonSerializer.Deserialize<ReportSections>(reportJson);
    }
}
