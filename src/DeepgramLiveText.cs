/*
 * Folds live transcription messages into display text: final results are kept line by line, and
 * each interim result is shown after them until the next message replaces it.
 */
using System.Text;
using System.Text.Json;
namespace QUAVARIO;
/// <summary>
/// Other message types return null, and an Error message throws instead.
/// </summary>
public sealed class DeepgramLiveText{readonly StringBuilder confirmed=new();public string? Accept(string message){using JsonDocument document=JsonDocument.Parse(message);var root=document.RootElement;var type=root.GetProperty("type").GetString()??"";if(type=="Error")throw new InvalidDataException("Deepgram hat den Live-Stream abgelehnt.");if(type!="Results")return null;var alternative=root.GetProperty("channel").GetProperty("alternatives")[0];var text=alternative.GetProperty("transcript").GetString()??"";if(root.TryGetProperty("is_final",out var final)&&final.ValueKind==JsonValueKind.True){if(!string.IsNullOrWhiteSpace(text))confirmed.AppendLine(text.Trim());return confirmed.ToString();}return confirmed+text;}}
