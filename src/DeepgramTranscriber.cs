/*
 * Transcribes a recorded file in one HTTP POST and turns the JSON reply into SpeakerTurn entries
 * sorted by start. Its static helpers, the key check, the endpoint builder and Failure, are also
 * used by the live transcriber. Each instance owns one HttpClient carrying the token header, and
 * Dispose releases it.
 */
using System.Net.Http.Headers;
using System.Text.Json;
namespace QUAVARIO;
public sealed class DeepgramTranscriber:IDisposable
{
 readonly HttpClient client;readonly AiSettings settings;
 /// <summary>
 /// Redirects are off, so a 3xx reply reaches the status check in TranscribeAsync and is reported
 /// through Failure; the 10-minute timeout bounds each request.
 /// </summary>
 public DeepgramTranscriber(AiSettings settings,HttpMessageHandler? handler=null)
 {RequireKey(settings);this.settings=settings.Copy();client=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(10)};client.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Token",settings.DeepgramKey);}
 public static void RequireKey(AiSettings settings){if(string.IsNullOrWhiteSpace(settings.DeepgramKey))throw new InvalidOperationException("Bitte unter Konfiguration einen Deepgram-API-Key hinterlegen.");}
 /// <summary>
 /// The EU flag switches the host. Streaming uses wss with 16-bit linear mono PCM at 44100 Hz and
 /// interim results, while batch uses https with utterances. Each vocabulary term becomes its own
 /// escaped keyterm parameter.
 /// </summary>
 public static Uri Endpoint(AiSettings settings,bool streaming,bool diarize)
 {var host=settings.DeepgramEurope?"api.eu.deepgram.com":"api.deepgram.com";var query="model=nova-3&language=de&punctuate=true&smart_format=true";query+=streaming?"&encoding=linear16&sample_rate=44100&channels=1&interim_results=true&endpointing=300":"&utterances=true";if(diarize)query+="&diarize=true";foreach(var term in MedicationVocabulary.Parse(settings.SpeechPrompt()))query+="&keyterm="+Uri.EscapeDataString(term);return new Uri($"{(streaming?"wss":"https")}://{host}/v1/listen?{query}");}
 /// <summary>
 /// Files ending in .wav, in any case, are sent as audio/wav, and all others as audio/mpeg. A
 /// cancellation not requested through token is the client timeout and becomes TimeoutException;
 /// network errors become InvalidOperationException, while Parse errors pass through.
 /// </summary>
 public async Task<List<SpeakerTurn>> TranscribeAsync(Guid trackId,string path,bool diarize,IProgress<string>? progress,CancellationToken token)
 {token.ThrowIfCancellationRequested();progress?.Report("Deepgram · Audio wird online transkribiert …");using var file=File.OpenRead(path);using var content=new StreamContent(file);content.Headers.ContentType=new MediaTypeHeaderValue(Path.GetExtension(path).Equals(".wav",StringComparison.OrdinalIgnoreCase)?"audio/wav":"audio/mpeg");try{using var response=await client.PostAsync(Endpoint(settings,false,diarize),content,token);if(!response.IsSuccessStatusCode)throw new InvalidOperationException(Failure((int)response.StatusCode));var body=await response.Content.ReadAsStringAsync(token);return Parse(body,trackId,diarize);}catch(OperationCanceledException)when(!token.IsCancellationRequested){throw new TimeoutException("Deepgram antwortet nicht rechtzeitig. Aufnahme und bisheriger Text bleiben erhalten.");}catch(HttpRequestException){throw new InvalidOperationException("Deepgram ist nicht erreichbar. Internetverbindung und Region prüfen. Die Aufnahme bleibt lokal gespeichert.");}}
 /// <summary>
 /// Example: 503 matches no case, giving "Deepgram · HTTP 503: " followed by the
 /// service-unavailable text.
 /// </summary>
 public static string Failure(int status)=>$"Deepgram · HTTP {status}: "+(status is 401 or 403?"API-Key und Projektberechtigungen prüfen.":status==402?"Deepgram-Guthaben oder Abrechnung prüfen.":status==429?"Anfragelimit erreicht. Später erneut versuchen.":status==400?"Audioformat oder API-Optionen wurden abgelehnt.":"Dienst nicht verfügbar. Später erneut versuchen.");
 /// <summary>
 /// Utterances are preferred; blank ones are skipped, and times must be finite, non-negative and
 /// ordered. A speaker is kept only with diarize and a non-negative integer, otherwise -1. With no
 /// utterance left, the first channel's first alternative becomes one turn without times. The
 /// listed exceptions all become one InvalidDataException.
 /// </summary>
 public static List<SpeakerTurn> Parse(string jsonText,Guid trackId,bool diarize)
 {try{using var document=JsonDocument.Parse(jsonText);var results=document.RootElement.GetProperty("results");var parsed=new List<SpeakerTurn>();if(results.TryGetProperty("utterances",out var utterances)&&utterances.ValueKind==JsonValueKind.Array){foreach(var item in utterances.EnumerateArray()){var transcript=item.GetProperty("transcript").GetString()??"";if(string.IsNullOrWhiteSpace(transcript))continue;var start=item.GetProperty("start").GetDouble();var end=item.GetProperty("end").GetDouble();if(!double.IsFinite(start)||!double.IsFinite(end)||start<0||end<start)throw new InvalidDataException();int speaker=diarize&&item.TryGetProperty("speaker",out var value)&&value.TryGetInt32(out var number)&&number>=0?number:-1;parsed.Add(new SpeakerTurn{TrackId=trackId,Start=start,End=end,Speaker=speaker,Text=transcript.Trim()});}}if(parsed.Count==0){var transcript=results.GetProperty("channels")[0].GetProperty("alternatives")[0].GetProperty("transcript").GetString()??"";if(!string.IsNullOrWhiteSpace(transcript))parsed.Add(new SpeakerTurn{TrackId=trackId,Speaker=-1,Text=transcript.Trim()});}return parsed.OrderBy(t=>t.Start).ToList();}catch(Exception ex)when(ex is JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException or FormatException or InvalidDataException){throw new InvalidDataException("Die Deepgram-Antwort enthält kein gültiges Transkript. Der bisherige Text bleibt erhalten.");}}
 /// <summary>
 /// Disposing the client also disposes its handler, including an injected one.
 /// </summary>
 public void Dispose()=>client.Dispose();
}
