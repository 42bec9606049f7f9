namespace QUAVARIO;

/// <summary>
/// One numbered statement of the transcript with the speaker it came from; the id is what the model
/// cites as evidence.
/// </summary>
public sealed record ReportPassage(int Id, string Text, string SpeakerContext);

/// <summary>
/// A stretch of audio in seconds attributed to one speaker; -1 marks overlapping speech.
/// </summary>
public sealed record VoiceInterval(double Start, double End, int Speaker);

/// <summary>
/// A recognized text segment with its position in the audio.
/// </summary>
public sealed record RecognizedSegment(TimeSpan Start, TimeSpan End, string Text);

/// <summary>
/// A stored transcript version: when it was taken, its text and where it came from.
/// </summary>
public sealed record TranscriptSnapshot(DateTimeOffset CreatedAt, string Text, string Engine);

/// <summary>
/// Outcome of the OpenAI connection test; <c>Message</c> is shown to the user as it is.
/// </summary>
public sealed record OpenAiConnectionResult(bool Success, string Message);
