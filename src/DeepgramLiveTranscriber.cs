/*
 * Streams audio live over a WebSocket and reports the growing transcript. AddAudio copies chunks
 * into a bounded channel. A worker started by the constructor connects on the first chunk,
 * forwards chunks, sends KeepAlive when idle and runs a receive loop through DeepgramLiveText. The
 * completed flag, the channel and the stop token let AddAudio, CompleteAsync, DisposeAsync and the
 * worker end the stream from either side.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
namespace QUAVARIO;
public sealed class DeepgramLiveTranscriber:ILiveTranscriber,IAsyncDisposable
{
 /// <summary>
 /// Once completed is nonzero, AddAudio drops audio. CompletedSuccessfully is set only after
 /// CloseStream was sent and the server closed normally.
 /// </summary>
 readonly Task worker;readonly IProgress<string> status;int completed;int disposed;public bool CompletedSuccessfully{get;private set;}
 /// <summary>
 /// With FullMode Wait, TryWrite returns false once 300 chunks are queued, and AddAudio treats that
 /// as the stream falling behind.
 /// </summary>
 readonly Channel<byte[]> audio=Channel.CreateBounded<byte[]>(new BoundedChannelOptions(300){SingleReader=true,SingleWriter=true,FullMode=BoundedChannelFullMode.Wait});readonly CancellationTokenSource stop=new();
 public DeepgramLiveTranscriber(AiSettings settings,IProgress<string> text,IProgress<string> status,Func<Uri,string,CancellationToken,Task<WebSocket>>?connect=null)
 {DeepgramTranscriber.RequireKey(settings);this.status=status;var snapshot=settings.Copy();worker=Task.Run(()=>RunAsync(snapshot,text,connect??ConnectAsync));}
 static async Task<WebSocket>ConnectAsync(Uri uri,string key,CancellationToken token)
 {var socket=new ClientWebSocket();socket.Options.SetRequestHeader("Authorization","Token "+key);try{await socket.ConnectAsync(uri,token);return socket;}catch{socket.Dispose();throw;}}
 /// <summary>
 /// The chunk is copied because the caller may reuse its buffer; a full channel ends the live
 /// stream, but recording goes on.
 /// </summary>
 public void AddAudio(byte[]buffer,int count){if(Volatile.Read(ref completed)!=0||worker.IsCompleted||count==0)return;if(!audio.Writer.TryWrite(buffer.AsSpan(0,count).ToArray())){Interlocked.Exchange(ref completed,1);audio.Writer.TryComplete();stop.Cancel();status.Report("Deepgram-Live-Erkennung zu langsam. Aufnahme läuft weiter; keine automatische Auswertung des unvollständigen Textes.");}}
 /// <summary>
 /// Closing the channel lets the worker drain the remaining chunks and send CloseStream; if that
 /// takes over 25 seconds, the stop token cuts it off.
 /// </summary>
 public async Task CompleteAsync(){Interlocked.Exchange(ref completed,1);audio.Writer.TryComplete();stop.CancelAfter(TimeSpan.FromSeconds(25));await worker.ConfigureAwait(false);}
 /// <summary>
 /// No socket opens until a chunk arrives, and opening is limited to 15 seconds. Each round races
 /// the pending read, the receiver and a three-second delay: the delay sends KeepAlive and keeps
 /// the same read, an early receiver end is a failure, and a false read means the channel is closed
 /// and drained.
 /// </summary>
 async Task RunAsync(AiSettings settings,IProgress<string> text,Func<Uri,string,CancellationToken,Task<WebSocket>>connect)
 {Task?receiver=null;try{var token=stop.Token;if(!await audio.Reader.WaitToReadAsync(token))return;using var opening=CancellationTokenSource.CreateLinkedTokenSource(token);opening.CancelAfter(TimeSpan.FromSeconds(15));using var socket=await connect(DeepgramTranscriber.Endpoint(settings,true,false),settings.DeepgramKey,opening.Token);status.Report("Deepgram · Live-Audio wird online übertragen …");receiver=ReceiveAsync(socket,text,token);Task<bool>? available=null;while(true){available??=audio.Reader.WaitToReadAsync(token).AsTask();using var pulse=CancellationTokenSource.CreateLinkedTokenSource(token);var delay=Task.Delay(TimeSpan.FromSeconds(3),pulse.Token);var finished=await Task.WhenAny(available,receiver,delay);pulse.Cancel();if(finished==receiver){await receiver;throw new IOException("Live-Verbindung vorzeitig beendet.");}if(finished==delay){token.ThrowIfCancellationRequested();await SendControl(socket,"KeepAlive",token);continue;}if(!await available)break;available=null;while(audio.Reader.TryRead(out var chunk))await socket.SendAsync(new ArraySegment<byte>(chunk),WebSocketMessageType.Binary,true,token);}await SendControl(socket,"CloseStream",token);await receiver;CompletedSuccessfully=true;}catch(Exception){status.Report("Deepgram-Live-Erkennung unterbrochen. Key, Region und Verbindung prüfen. Die Aufnahme läuft weiter; keine automatische Auswertung des unvollständigen Textes.");}finally{Interlocked.Exchange(ref completed,1);stop.Cancel();audio.Writer.TryComplete();if(receiver!=null)try{await receiver;}catch{}}}static Task SendControl(WebSocket socket,string type,CancellationToken token)=>socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{type}))),WebSocketMessageType.Text,true,token);
 /// <summary>
 /// Fragments form one message of at most 1048576 bytes; a Close ends the loop normally, while
 /// binary or oversized messages throw.
 /// </summary>
 static async Task ReceiveAsync(WebSocket socket,IProgress<string>text,CancellationToken token)
 {var transcript=new DeepgramLiveText();var buffer=new byte[8192];while(true){using var message=new MemoryStream();WebSocketReceiveResult result;do{result=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),token);if(result.MessageType==WebSocketMessageType.Close)return;if(result.MessageType!=WebSocketMessageType.Text||message.Length+result.Count>1048576)throw new InvalidDataException();message.Write(buffer,0,result.Count);}while(!result.EndOfMessage);var outcome=transcript.Accept(Encoding.UTF8.GetString(message.ToArray()));if(outcome!=null)text.Report(outcome);}}
 /// <summary>
 /// A second call returns at once, and stop is disposed only after the worker that uses its token
 /// has finished.
 /// </summary>
 public async ValueTask DisposeAsync(){if(Interlocked.Exchange(ref disposed,1)!=0)return;Interlocked.Exchange(ref completed,1);audio.Writer.TryComplete();stop.Cancel();await worker.ConfigureAwait(false);stop.Dispose();}
}
