/*
 * Streams the studio mix to an Icecast or SHOUTcast v1 server and manages the microphone channel
 * that feeds that mix. Samples handed to CaptureBroadcastAudio become 16-bit PCM packets in a
 * bounded queue. A background task started by StartBroadcast logs in with a SOURCE request, pipes
 * that queue through an external lame.exe MP3 encoder and writes the encoder's output to the
 * socket. StopBroadcast ends a session by completing the queue, cancelling its token and disposing
 * the client, and it also closes WAV diagnostic captures. The broadcasting flag, streamConfirmed,
 * the queue and the cancellation source are shared by the UI thread, the audio callback and the
 * session task, while track titles go separately to HTTP admin endpoints.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TagLib;
namespace DalleRio;
public partial class MainWindow:Window{
/// <summary>
/// Appends a block to the raw mixer WAV capture as 16-bit little-endian PCM. It holds
/// pcmDiagnosticLock so a write cannot interleave with StopRawMixerDiagnostic closing the file, and
/// it returns at once when no capture is open.
/// </summary>
void SaveRawMixerDiagnostic(float[] samples,int offset,int count){
    lock(pcmDiagnosticLock){
        if(rawMixerDiagnosticFile==null)return;
        try{
            // Caps the data at 2,646,000 bytes in total, and each sample takes two bytes, so the
            // remaining room is halved. Example: with 2,645,000 bytes written, at most 500 samples
            // are taken from this block; once the cap is reached frames is 0 and nothing is
            // written.
            int frames=(int)Math.Min(count,(2_646_000L-rawMixerDiagnosticBytes)/2);
            if(frames<=0)return;
            byte[]bytes=new byte[frames*2];
            for(int i=0;i<frames;i++){
                float value=samples[offset+i];
                // NaN or infinity is counted as invalid and written as silence.
                if(!float.IsFinite(value)){rawMixerInvalidSamples++;value=0;}
                if(Math.Abs(value)>1f)rawMixerClippedSamples++;
                // Peak is kept in thousandths, with each magnitude limited to 100 before scaling;
                // e.g. 1.25 is stored as 1250.
                rawMixerPeakMilli=Math.Max(rawMixerPeakMilli,(long)(Math.Min(Math.Abs(value),100)*1000f));
                // Out-of-range values are counted as clipped above but still written, clamped to
                // full scale. Rounding is to nearest, so 0.5 gives 16384.
                short sample=(short)Math.Round(Math.Clamp(value,-1f,1f)*short.MaxValue);
                // Low byte first.
                bytes[i*2]=(byte)sample;bytes[i*2+1]=(byte)(sample>>8);
            }
            // This running byte total supplies the sizes patched into the header by
            // StopRawMixerDiagnostic.
            rawMixerDiagnosticFile.Write(bytes,0,bytes.Length);rawMixerDiagnosticBytes+=bytes.Length;
        }catch{}
    }
}
/// <summary>
/// Finishes the capture by rewriting the WAV size fields: offset 4 gets the data length plus 36 and
/// offset 40 gets the data length. The file is then closed and the sample statistics are logged.
/// leaveOpen stops the writer from closing the stream before the explicit Dispose, and any failure
/// just drops the file reference.
/// </summary>
void StopRawMixerDiagnostic(){
    lock(pcmDiagnosticLock){
        try{
            if(rawMixerDiagnosticFile==null)return;
            using(var writer=new BinaryWriter(rawMixerDiagnosticFile,Encoding.UTF8,leaveOpen:true)){rawMixerDiagnosticFile.Position=4;writer.Write((uint)(36+rawMixerDiagnosticBytes));rawMixerDiagnosticFile.Position=40;writer.Write((uint)rawMixerDiagnosticBytes);}rawMixerDiagnosticFile.Dispose();rawMixerDiagnosticFile=null;
            BroadcastLog($"RAW MIXER: bytes={rawMixerDiagnosticBytes} invalid={rawMixerInvalidSamples} clipped={rawMixerClippedSamples} peak={rawMixerPeakMilli/1000.0:F3}");
        }catch{rawMixerDiagnosticFile=null;}
    }
}
/// <summary>
/// Converts a block of samples to PCM once and hands the same bytes to the multi-encoder outputs
/// and, during a broadcast, to the queue the session task drains. The queue is read into a local
/// first because StopBroadcast may set audioPackets to null from the UI thread.
/// </summary>
void CaptureBroadcastAudio(float[]samples,int offset,int count){
    var packets=audioPackets;
    if(count<=0)return;
    if(!broadcasting&&!HasActiveMultiEncoders)return;
    // Output gain is limited to 0..1, and a NaN or infinite setting means unity gain.
    float gain=float.IsFinite(onlineOutputGain)?Math.Clamp(onlineOutputGain,0f,1f):1f;
    var packet=new byte[count*2];long audible=0;
    for(int i=0;i<count;i++){
        float scaled=samples[offset+i]*gain;
        if(!float.IsFinite(scaled))scaled=0;
        // The cast truncates toward zero, unlike the rounding in the diagnostic capture.
        short sample=(short)(Math.Clamp(scaled,-1f,1f)*short.MaxValue);
        packet[2*i]=(byte)sample;packet[2*i+1]=(byte)(sample>>8);
        // Samples above 0.001 in magnitude count toward the non-silent total reported when the
        // broadcast stops.
        if(Math.Abs(scaled)>0.001f)audible++;
    }
    FeedMultiEncoders(packet);
    if(broadcasting&&packets!=null&&!packets.IsAddingCompleted){
        Interlocked.Add(ref broadcastPcmBytes,packet.Length);Interlocked.Add(ref broadcastNonSilentSamples,audible);
        // When the queue is full, the oldest packet is discarded to make room, so fresh audio wins
        // and the backlog stays bounded. A packet is counted as dropped only if the second add
        // also fails.
        if(!packets.TryAdd(packet)){byte[]old;packets.TryTake(out old);if(!packets.TryAdd(packet))Interlocked.Increment(ref broadcastDroppedPackets);}
    }
}
/// <summary>
/// Works as one connect/disconnect button: any running multi-encoder means stop them all, otherwise
/// every profile marked for connect-all is connected.
/// </summary>
private void ToggleBroadcast_Click(object sender,RoutedEventArgs e){
    LoadEncoderProfiles();
    if(HasActiveMultiEncoders)StopAllMultiEncoders();
    else{
        // As StartBroadcast does, an empty host or password opens the Broadcast settings first.
        static bool MissingLogin(EncoderProfile x)=>x.Id==BroadcastSettingsProfileId&&(string.IsNullOrWhiteSpace(x.Host)||string.IsNullOrEmpty(x.Password));
        // Profiles are reloaded after the dialog so that logins entered there are used by the loop
        // below. Any profile still lacking a host or password is skipped rather than connected.
        if(encoderProfiles.Any(x=>x.IncludeInConnectAll&&MissingLogin(x))){BroadcastSettings_Click(this,new RoutedEventArgs());LoadEncoderProfiles();}
        foreach(var profile in encoderProfiles.Where(x=>x.IncludeInConnectAll&&!MissingLogin(x)).ToList())ConnectEncoder(profile);
    }
    UpdateBroadcastHeader();
}
private void Connect_Click(object sender,RoutedEventArgs e){ToggleBroadcast_Click(sender,e);}
private void Disconnect_Click(object sender,RoutedEventArgs e){StopAllMultiEncoders();UpdateBroadcastHeader();}
/// <summary>
/// Validates the chosen service's settings on the UI thread and resets the session counters and
/// queue. It then runs the connection, encoder and sender in a background task tied to a fresh
/// cancellation token.
/// </summary>
void StartBroadcast(){
if(broadcasting){Status.Text="Already broadcasting.";return;}
// With no host or password for the chosen service, the settings dialog opens and the check is
// repeated. The broadcast starts only if the missing values were filled in.
if(string.IsNullOrWhiteSpace(settings.BroadcastService=="SHOUTcast"?settings.ShoutcastHost:settings.Host)||string.IsNullOrEmpty(settings.BroadcastService=="SHOUTcast"?shoutcastPassword:icecastPassword)){BroadcastSettings_Click(this,new RoutedEventArgs());if(string.IsNullOrWhiteSpace(settings.BroadcastService=="SHOUTcast"?settings.ShoutcastHost:settings.Host)||string.IsNullOrEmpty(settings.BroadcastService=="SHOUTcast"?shoutcastPassword:icecastPassword))return;}
if(settings.BroadcastService=="SHOUTcast"&&settings.ShoutcastVersion!="v1 legacy"){Status.Text="SHOUTcast v2 is not implemented; choose v1 legacy or Icecast.";return;}
if(settings.Codec!="MP3"){SettingsVisuals.ShowMessage(this,"This build supports MP3 broadcasting only. Select MP3 in Broadcast Settings.","RadioStudio");return;}string host=(settings.BroadcastService=="SHOUTcast"?settings.ShoutcastHost:settings.Host).Trim().Replace("http://","",StringComparison.OrdinalIgnoreCase).Replace("https://","",StringComparison.OrdinalIgnoreCase).TrimEnd('/');if(host.Contains('/')||host.Contains(' ')||host.Contains('@')){Status.Text="Invalid Icecast host. Enter hostname only.";return;}
// The mount always gets exactly one leading slash, so "live" and "/live" both become "/live".
string mount="/"+settings.Mount.Trim().TrimStart('/');if((settings.BroadcastService=="SHOUTcast"?settings.ShoutcastPort:settings.Port)<1||(settings.BroadcastService=="SHOUTcast"?settings.ShoutcastPort:settings.Port)>65535){Status.Text="Invalid Icecast port.";return;}
// Each session gets a new queue bounded at 256 packets and a new cancellation source, so a task
// left over from an earlier session keeps its own queue and token.
audioPackets=new(256);Interlocked.Exchange(ref broadcastPcmBytes,0);Interlocked.Exchange(ref broadcastNonSilentSamples,0);Interlocked.Exchange(ref broadcastDroppedPackets,0);Interlocked.Exchange(ref broadcastEncodedBytes,0);broadcastStartedUtc=DateTime.UtcNow;lastMetadataSent="";diagnosticMp3Path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RadioStudio","last-broadcast-sample.mp3");broadcastCancel=new();broadcasting=true;streamConfirmed=false;broadcastStopping=false;UpdateBroadcastHeader();Status.Text="Connecting MP3 encoder to "+settings.BroadcastService+"...";
BroadcastLog($"CONNECT protocol={settings.BroadcastService}, port={(settings.BroadcastService=="SHOUTcast"?settings.ShoutcastPort:settings.Port)}, bitrate={settings.Bitrate}, mount={mount}");
// The task keeps these captured values and later reads broadcastCancel only to compare tokens.
var packets=audioPackets;var token=broadcastCancel.Token;
string user=settings.User, pass=settings.BroadcastService=="SHOUTcast"?shoutcastPassword:icecastPassword; bool isShoutcast=settings.BroadcastService=="SHOUTcast"; int serverPort=isShoutcast?settings.ShoutcastPort:settings.Port; int bitrate=settings.Bitrate;
_= Task.Run(async()=>{
try{
// Sends and receives time out after 5 seconds, and NoDelay sends small writes without waiting to
// combine them.
icecastClient=new TcpClient();await icecastClient.ConnectAsync(host,serverPort,token);icecastClient.NoDelay=true;icecastClient.ReceiveTimeout=5000;icecastClient.SendTimeout=5000;var stream=icecastClient.GetStream();
if(isShoutcast){
    string stationName=AsciiHeaderValue(settings.StationName,"Broadcast Station");
    string genreText=AsciiHeaderValue(settings.Genre,"Various");
    string websiteText=AsciiHeaderValue(settings.WebsiteUrl,"");
    string descriptionText=AsciiHeaderValue(settings.Description,"Radio Station");
    // SHOUTcast v1 logs in with the fixed user name "source" and the password, Basic-encoded from
    // ASCII; the configured user is not used here.
    string encAuthAscii=Convert.ToBase64String(Encoding.ASCII.GetBytes("source:"+pass));
    string sourceMount=mount.Trim();
    // Station details go in s- headers that AsciiHeaderValue has made ASCII-only, and the blank
    // line ends the request.
    string request="SOURCE "+sourceMount+" HTTP/1.0\r\nAuthorization: Basic "+encAuthAscii+"\r\nUser-Agent: RadioStudio/"+System.Reflection.Assembly.GetExecutingAssembly().GetName().Version+"\r\nContent-Type: audio/mpeg\r\nAccept: */*\r\ns-name: "+stationName+"\r\ns-description: "+descriptionText+"\r\ns-genre: "+genreText+"\r\ns-bitrate: "+bitrate+"\r\ns-url: "+websiteText+"\r\ns-public: 0\r\ns-pub: 0\r\n\r\n";
    static string PreviewClean(string s){
        string v=(s??"").Replace("\r","\\r").Replace("\n","\\n");
        return v.Length>120?v.Substring(0,120)+"...":v;
    }
    // The encoded credentials are masked before the request is logged, and the logged text has its
    // line breaks escaped and is cut to 120 characters.
    BroadcastLog("SOURCE REQUEST PREVIEW: "+PreviewClean(request.Replace(encAuthAscii,"***")));
    await stream.WriteAsync(Encoding.ASCII.GetBytes(request),token);
    string response=await ReadSourceHeaderAsync(stream,token);
    string responseStatusLine=response.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()??"";
    BroadcastLog("SOURCE RESPONSE: "+(responseStatusLine.Length>120?responseStatusLine.Substring(0,120):responseStatusLine));
    // The reply counts as success when it begins with "ICY 200" or contains " 200 " anywhere in
    // its header. Otherwise its status line, cut to 96 characters, becomes the error.
    if(!response.StartsWith("ICY 200",StringComparison.OrdinalIgnoreCase)&&!response.Contains(" 200 ",StringComparison.OrdinalIgnoreCase)){
        string reason=responseStatusLine.Replace("\r"," ").Replace("\n"," ").Trim();
        if(reason.Length>96)reason=reason.Substring(0,96)+"...";
        throw new IOException("SHOUTcast reject: "+(reason.Length>0?reason:"unknown server response"));
    }
    // streamConfirmed gates the MP3 sender below: while it is false, encoded bytes are counted but
    // not sent.
    streamConfirmed=true;
    BroadcastLog("SHOUTcast source authenticated");
}else{
    // The Icecast path logs in with the configured user and password, encoded as UTF-8.
    string mountPath="/"+mount.TrimStart('/');
    // Station fields lose their line breaks and are sent as UTF-8, so accents survive.
    string headers="SOURCE "+mountPath+" HTTP/1.0\r\nAuthorization: Basic "+Convert.ToBase64String(Encoding.UTF8.GetBytes(user+":"+pass))+"\r\nContent-Type: audio/mpeg\r\nICE-Name: "+HeaderSafe(settings.StationName)+"\r\nICE-Description: "+HeaderSafe(settings.Description)+"\r\nICE-Genre: "+HeaderSafe(settings.Genre)+"\r\nICE-Public: 0\r\nUser-Agent: RadioStudio\r\n\r\n";
    BroadcastLog("CONNECT sourceMount="+mountPath);
    await stream.WriteAsync(Encoding.UTF8.GetBytes(headers),token);
    string response=await ReadSourceHeaderAsync(stream,token);
    BroadcastLog("RESPONSE "+response.Split('\r','\n')[0]);
    // A reply starting with "HTTP/1.0 200" or containing " 200 " is accepted. Anything else ends
    // the session through the outer catch.
    if(!response.StartsWith("HTTP/1.0 200",StringComparison.OrdinalIgnoreCase)&&
       !response.Contains(" 200 ",StringComparison.OrdinalIgnoreCase))
        throw new IOException("Rejected");
    streamConfirmed=true;
}
Dispatcher.Invoke(()=>{Status.Text="Connected. MP3 broadcasting at "+bitrate+" kbps.";});
// The encoder starts only after the server has accepted the source, so no MP3 output exists before
// the socket is ready.
var lame=LameStartInfo(settings.Bitrate);
// The reader task moves encoder output to the socket in chunks of up to 4096 bytes and ends on end
// of stream, cancellation or a failed write. A failed write also stops this session on the UI
// thread, unless the app is shutting down or a newer session has taken over.
using var process=Process.Start(lame);var mp3=Task.Run(async()=>{var buffer=new byte[4096];
    while(!token.IsCancellationRequested){
        int n=await process.StandardOutput.BaseStream.ReadAsync(buffer,0,buffer.Length,token);
        if(n<=0)break;
        if(n>0){
            Interlocked.Add(ref broadcastEncodedBytes,n);
            try{ if(streamConfirmed) await icecastClient.GetStream().WriteAsync(buffer.AsMemory(0,n),token);}catch(Exception ex){ BroadcastLog("LIVE STREAM WRITE ERROR: "+ex.GetType().Name+": "+ex.Message); if(!shuttingDown)Dispatcher.Invoke(()=>{if(broadcastCancel?.Token==token)StopBroadcast();}); break;}
        }
    }
},token);
// The writer loop blocks on the queue and forwards each PCM packet to the encoder's stdin. Take
// throws InvalidOperationException once StopBroadcast completes an empty queue, and
// OperationCanceledException when the token is cancelled; both are normal ends.
try{
    while(!token.IsCancellationRequested)process.StandardInput.BaseStream.Write(packets.Take(token));
}catch(InvalidOperationException){}
catch(OperationCanceledException){}
finally{process.StandardInput.Close();try{process.Kill();}catch{}await mp3;}
}catch(Exception ex){BroadcastLog("ERROR "+ex.GetType().Name+": "+ex.Message);if(!shuttingDown)Dispatcher.Invoke(()=>Status.Text="Broadcast failed: "+ex.GetType().Name+": "+ex.Message);}
// Only the session this task started is stopped; a newer one keeps its client and queue.
finally{Dispatcher.Invoke(()=>{if(broadcastCancel?.Token==token)StopBroadcast();});}
});}
/// <summary>
/// Reads the server's reply one byte at a time so nothing past the header is consumed, with a
/// 15-second limit linked to the session token. The header ends at a blank line, either CRLF CRLF
/// or LF LF. Passing 8192 bytes without one, or the server closing first, throws.
/// </summary>
static async Task<string> ReadSourceHeaderAsync(Stream stream,CancellationToken token){
    using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(15));
    var bytes=new List<byte>();var one=new byte[1];
    while(bytes.Count<8192){int n=await stream.ReadAsync(one,timeout.Token);if(n==0)throw new IOException("Server disconnected before confirming source.");
        bytes.Add(one[0]);int c=bytes.Count;
        if(c>=4&&bytes[c-4]==13&&bytes[c-3]==10&&bytes[c-2]==13&&bytes[c-1]==10)return Encoding.ASCII.GetString(bytes.ToArray());
        if(c>=2&&bytes[c-2]==10&&bytes[c-1]==10)return Encoding.ASCII.GetString(bytes.ToArray());
    }
    throw new IOException("Invalid or oversized source response.");
}
/// <summary>
/// Line breaks are removed rather than replaced, so a value cannot start a new header line; e.g.
/// "Jazz\r\nFM" becomes "JazzFM".
/// </summary>
static string HeaderSafe(string value){return (value??"").Replace("\r","").Replace("\n","").Trim();}
/// <summary>
/// Makes a SHOUTcast header value ASCII-only. Pipes become " - ", semicolons and tabs become
/// spaces, and an empty result takes the fallback. FormD splits each accented letter so that
/// dropping the non-spacing marks keeps the base letter. Long dashes and curly quotes become plain
/// ones, and any other non-ASCII character becomes '?'. Example: "Café – Jazz" gives "Cafe - Jazz".
/// </summary>
static string AsciiHeaderValue(string s,string fallback){
    string value=HeaderSafe(s).Replace("|"," - ").Replace(";"," ").Replace("\t"," ");
    if(value.Length==0)value=fallback;
    value=value.Normalize(NormalizationForm.FormD);
    var sb=new StringBuilder();
    foreach(char c in value){var cat=System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);if(cat!=System.Globalization.UnicodeCategory.NonSpacingMark){char r=c=='—'||c=='–'?'-':c=='’'||c=='‘'?'\'':c=='“'||c=='”'?'\"':c;sb.Append(r<128?r:'?');}}
    return sb.ToString();
}
/// <summary>
/// Runs lame.exe from the application folder on raw 16-bit little-endian PCM read from stdin at
/// 44.1 kHz in stereo mode, which is the byte order CaptureBroadcastAudio writes. -b takes the
/// configured bitrate in kbps and -q 5 sets encoding quality.
/// </summary>
static ProcessStartInfo LameStartInfo(int bitrate)=>new ProcessStartInfo{FileName=System.IO.Path.Combine(AppContext.BaseDirectory,"lame.exe"),Arguments="--silent -r -s 44.1 --bitwidth 16 -m s -b "+bitrate+" -q 5 -",RedirectStandardInput=true,RedirectStandardOutput=true,UseShellExecute=false,CreateNoWindow=true};
/// <summary>
/// Sends the current track title to the server's admin endpoint when legacy HTTP metadata is
/// allowed. The track comes from the playing deck with the highest gain volume and is formatted as
/// "Artist - Title", or as the title alone when the artist is blank.
/// </summary>
async Task UpdateBroadcastMetadataAsync(){
    if(!broadcasting||!streamConfirmed||!settings.AllowLegacyMetadataHttp)return;
    var current=decks.Where(d=>d.Playing&&d.Song!=null).OrderByDescending(d=>d.Gain?.Volume??0).FirstOrDefault()?.Song;
    if(current==null)return;
    string title=(string.IsNullOrWhiteSpace(current.Artist)?current.Title:current.Artist+" - "+current.Title).Trim();
    // A title equal to the last one sent is skipped. WaitAsync(0) takes the lock only if it is
    // free, so an overlapping call returns instead of waiting, and the checks are repeated once
    // the lock is held.
    if(title.Length==0||title==lastMetadataSent||!await metadataLock.WaitAsync(0))return;
    try{
        if(!broadcasting||!streamConfirmed||title==lastMetadataSent)return;
        bool shoutcast=settings.BroadcastService=="SHOUTcast";
        string scheme=settings.MetadataHttps?"https":"http";
        string mount="/"+settings.Mount.Trim().TrimStart('/');
        var targets=new List<(string Host,int Port,string Path,string Query,string User,string Pass,string Label)>();
        // For SHOUTcast, an Icecast-style update on the Icecast host is tried first when that host
        // and its password are set; the legacy admin.cgi target follows.
        if(shoutcast&&!string.IsNullOrWhiteSpace(settings.Host)&&!string.IsNullOrWhiteSpace(icecastPassword))targets.Add((settings.Host.Trim(),settings.Port,"/admin/metadata","mode=updinfo&mount="+Uri.EscapeDataString(mount)+"&song="+Uri.EscapeDataString(title),settings.User,icecastPassword,"Icecast-compatible"));
        // Without a metadata port, the legacy endpoint uses the SHOUTcast port minus one, so 8001
        // gives 8000. It logs in as "admin" with the SHOUTcast password.
        if(shoutcast){int legacyPort=settings.MetadataPort>0?settings.MetadataPort:settings.ShoutcastPort-1;targets.Add((settings.ShoutcastHost.Trim(),legacyPort,"/admin.cgi","mode=updinfo&song="+Uri.EscapeDataString(title),"admin",shoutcastPassword,"SHOUTcast legacy"));}
        else{int port=settings.MetadataPort>0?settings.MetadataPort:settings.Port;targets.Add((settings.Host.Trim(),port,"/admin/metadata","mode=updinfo&mount="+Uri.EscapeDataString(mount)+"&song="+Uri.EscapeDataString(title),settings.User,icecastPassword,"Icecast"));}
        // Redirects are not followed, and each request gives up after 6 seconds.
        var handler=new HttpClientHandler{AllowAutoRedirect=false};
        using var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(6)};
        foreach(var target in targets){
            // A target with missing credentials, an out-of-range port, or a host holding a slash,
            // at sign, space or line break is skipped without a request.
            if(string.IsNullOrWhiteSpace(target.Host)||string.IsNullOrWhiteSpace(target.User)||string.IsNullOrWhiteSpace(target.Pass)||target.Port<1||target.Port>65535||target.Host.Contains('/')||target.Host.Contains('@')||target.Host.Contains(' ')||target.Host.Contains('\r')||target.Host.Contains('\n'))continue;
            try{
                var uri=new UriBuilder(scheme,target.Host,target.Port,target.Path){Query=target.Query}.Uri;
                using var request=new HttpRequestMessage(HttpMethod.Get,uri);
                request.Headers.Authorization=new AuthenticationHeaderValue("Basic",Convert.ToBase64String(Encoding.UTF8.GetBytes(target.User+":"+target.Pass)));
                using var response=await client.SendAsync(request);
                // The first 2xx reply records the title and returns. A non-2xx reply or an
                // exception moves on to the next target.
                if(response.IsSuccessStatusCode){lastMetadataSent=title;BroadcastLog($"METADATA HTTP {(int)response.StatusCode} via {target.Label} port={target.Port}; listener display unverified");return;}
                BroadcastLog($"METADATA HTTP {(int)response.StatusCode} via {target.Label} port={target.Port}; trying next compatible endpoint");
            }catch(Exception ex){BroadcastLog($"METADATA {target.Label} ERROR: {ex.GetType().Name}; trying next compatible endpoint");}
        }
        BroadcastLog("METADATA not accepted by configured control endpoints; verify credentials, mount, port and permission.");
    }catch(Exception ex){BroadcastLog("METADATA ERROR: "+ex.GetType().Name);}
    finally{metadataLock.Release();}
}
/// <summary>
/// Ends the session and writes Status, so the session task calls it through Dispatcher.Invoke. It
/// first closes the PCM diagnostic capture, patching the same WAV size fields that
/// StopRawMixerDiagnostic patches.
/// </summary>
void StopBroadcast(){
    lock(pcmDiagnosticLock){
        try{
            if(pcmDiagnosticFile!=null){
                using(var writer=new System.IO.BinaryWriter(pcmDiagnosticFile,System.Text.Encoding.UTF8,leaveOpen:true)){
                    pcmDiagnosticFile.Position=4;writer.Write((uint)(36+pcmDiagnosticBytes));
                    pcmDiagnosticFile.Position=40;writer.Write((uint)pcmDiagnosticBytes);
                }
                pcmDiagnosticFile.Dispose();pcmDiagnosticFile=null;
            }
        }catch{pcmDiagnosticFile=null;}
    }
    // Flags are cleared and the queue is detached before it is completed, so CaptureBroadcastAudio
    // stops queuing. Completing the queue and cancelling the token end both encoder loops, and
    // disposing the client breaks a pending socket write. Each step has its own try, so one
    // failure does not skip the rest.
    broadcastStopping=true; broadcasting=false;streamConfirmed=false;var packets=audioPackets;audioPackets=null;try{packets?.CompleteAdding();}catch{}try{broadcastCancel?.Cancel();}catch{}try{icecastClient?.Dispose();}catch{}try{shoutcastClient?.Dispose();}catch{}shoutcastClient=null;icecastClient=null;UpdateBroadcastHeader();StopRawMixerDiagnostic();BroadcastLog($"STOP encodedBytes={Interlocked.Read(ref broadcastEncodedBytes)} audibleSamples={Interlocked.Read(ref broadcastNonSilentSamples)} dropped={Interlocked.Read(ref broadcastDroppedPackets)}");if(!shuttingDown)Status.Text=$"Broadcast stopped. MP3 sent: {Interlocked.Read(ref broadcastEncodedBytes)/1024} KB; non-silent samples: {Interlocked.Read(ref broadcastNonSilentSamples):N0}; dropped: {Interlocked.Read(ref broadcastDroppedPackets)}.";}

/// <summary>
/// MIC LOCK toggles only while the microphone is allowed.
/// </summary>
void MicToggle_Click(object sender,RoutedEventArgs e){if(!micAllowed)return;micLocked=!micLocked;UpdateMicState();}
/// <summary>
/// The live gain changes only while the mic is on; otherwise it stays at 0 and the new value
/// applies when the mic opens. Every change is saved.
/// </summary>
void MicGainSlider_Changed(object sender,RoutedPropertyChangedEventArgs<double> e){if(MicGainText==null)return;settings.MicGain=(int)e.NewValue;MicGainText.Text=$"GAIN {settings.MicGain}%";if(microphoneGain!=null)microphoneGain.Volume=microphoneOn?settings.MicGain/100f:0;SaveSettings();}
/// <summary>
/// Capturing the mouse lets the button-up register even if the pointer has left the button, and
/// losing capture also ends push-to-talk.
/// </summary>
void MousePtt_Down(object sender,MouseButtonEventArgs e){MousePttButton.CaptureMouse();SetPushToTalk(true);e.Handled=true;}
void MousePtt_Up(object sender,MouseButtonEventArgs e){SetPushToTalk(false);MousePttButton.ReleaseMouseCapture();e.Handled=true;}
void MousePtt_LostCapture(object sender,MouseEventArgs e){if(pushToTalk)SetPushToTalk(false);}
void PttInfo_Click(object sender,RoutedEventArgs e){SettingsVisuals.ShowMessage(this,"Hold F9 to speak. Release F9 to mute. MIC LOCK keeps the microphone open. Use headphones to prevent feedback.","Push to Talk");}
/// <summary>
/// Push-to-talk cannot turn on while the mic is disallowed.
/// </summary>
void SetPushToTalk(bool enabled){pushToTalk=enabled&&micAllowed;UpdateMicState();}
/// <summary>
/// Ticking the box disallows the mic and clears both the lock and push-to-talk.
/// </summary>
void MicOffCheckBox_Changed(object sender,RoutedEventArgs e){if(MicOffCheckBox==null)return;micAllowed=!(MicOffCheckBox.IsChecked==true);if(!micAllowed){micLocked=false;pushToTalk=false;}UpdateMicState();}
/// <summary>
/// The mic opens when it is allowed and either locked or held with push-to-talk. The device starts
/// the first time it is needed and is later muted by setting its gain to 0, not stopped; if
/// starting fails, microphoneOn stays false. Labels and buttons are then refreshed and ApplyVolumes
/// is called.
/// </summary>
void UpdateMicState(){var wantMic=micAllowed&&(micLocked||pushToTalk);if(wantMic&&microphone==null)StartMicrophone();microphoneOn=wantMic&&microphone!=null;if(microphoneGain!=null)microphoneGain.Volume=microphoneOn?settings.MicGain/100f:0;if(MicOffCheckBox!=null&&MicOffCheckBox.IsChecked!=!micAllowed)MicOffCheckBox.IsChecked=!micAllowed;if(MicStatusLabel!=null){MicStatusLabel.Text=microphoneOn?"MIC LIVE":"MIC OFF";if(microphoneOn)MicStatusLabel.Foreground=Brushes.ForestGreen;else MicStatusLabel.SetResourceReference(TextBlock.ForegroundProperty,"ThemeForeground");}if(MousePttButton!=null)MousePttButton.Content=pushToTalk?"TALKING...":"HOLD TO TALK";if(MicLockButton!=null)MicLockButton.Content=micLocked?"UNLOCK MIC":"MIC LOCK";ApplyVolumes();}
/// <summary>
/// MicrophoneCapture buffers each recorded block and meters its peak at the mic gain. The processed
/// chain starts at volume 0 until UpdateMicState opens it, and mono input is duplicated to stereo
/// for the mixer.
/// </summary>
void StartMicrophone(){try{if(WaveInEvent.DeviceCount==0)throw new InvalidOperationException("No recording device found.");int device=settings.MicrophoneDevice>=0&&settings.MicrophoneDevice<WaveInEvent.DeviceCount?settings.MicrophoneDevice:0;var wave=new WaveInEvent{DeviceNumber=device,WaveFormat=new WaveFormat(44100,16,1),BufferMilliseconds=50};var buffered=new BufferedWaveProvider(wave.WaveFormat){BufferDuration=TimeSpan.FromSeconds(2),DiscardOnBufferOverflow=true,ReadFully=true};wave.DataAvailable+=new MicrophoneCapture{buffered=buffered,owner=this}.OnDataAvailable;var stereo=new MonoToStereoSampleProvider(buffered.ToSampleProvider());voiceProcessor=new VoiceProcessorProvider(stereo,IsVoiceProcessorEnabled,GetVoicePreset,GetVoiceCustomBass,GetVoiceCustomPresence,GetVoiceCustomCompression,GetVoiceCustomGateDb);microphoneGain=new VolumeSampleProvider(voiceProcessor){Volume=0};micCapture=new MicCaptureProvider(microphoneGain);broadcastTap.MicFrame=GetMicLastFrame;broadcastTap.MicMonitorEnabled=IsMicMonitoring;mixer.AddMixerInput(micCapture);wave.StartRecording();microphone=wave;microphoneBuffer=buffered;}catch(Exception ex){Status.Text="Microphone error: "+ex.Message;StopMicrophone();}}
/// <summary>
/// Tears down the mic chain by removing its mixer input (the capture provider, or the gain provider
/// when there is none) and clearing the processing chain. It then stops and disposes the recorder,
/// and it also handles a partly built chain left by a failed start.
/// </summary>
void StopMicrophone(){microphoneOn=false;microphonePeak=0;if(microphoneGain!=null){try{mixer.RemoveMixerInput(micCapture??(ISampleProvider)microphoneGain);}catch{}microphoneGain=null;micCapture=null;voiceProcessor=null;}try{microphone?.StopRecording();microphone?.Dispose();}catch{}microphone=null;microphoneBuffer=null;}}
