/*
 * Checks a fixed site for a newer installer and downloads it. Check fetches the JSON manifest and
 * passes it to Parse, which throws unless the windows entry meets every rule. Download takes that
 * release, streams the body to a .part file while enforcing the declared size, compares its
 * SHA-256, and only then moves it to the final name. Both calls build their client through Client,
 * so neither follows redirects.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Net; using System.Net.Http; using System.Text.RegularExpressions; using System.Threading.Tasks;
namespace Evrinor {
sealed class UpdateRelease{public string Version,Url,Sha256,Notes;public long Bytes;
public static UpdateRelease Parse(string json){var m=Json.Decode(json);object w;
if(Json.Number(m,"schema",0L)!=1||!m.TryGetValue("windows",out w)||!(w is Dictionary<string,object>))throw new InvalidDataException("업데이트 정보 형식이 맞지 않습니다.");
var x=(Dictionary<string,object>)w;var r=new UpdateRelease{Version=Json.Text(x,"version",""),Url=Json.Text(x,"url",""),Sha256=Json.Text(x,"sha256",""),Notes=Json.Text(x,"notes",""),Bytes=Json.Number(x,"bytes",0L)};
// Every rule must hold: a parsable version; an absolute https URL on the same host as PublicSite,
// under /downloads/, ending in .exe in any case, with no user info or fragment; 1024 to 31457280
// bytes; 64 lowercase hex characters, so an uppercase hash is rejected.
Version v;Uri u;if(!System.Version.TryParse(r.Version,out v)||!Uri.TryCreate(r.Url,UriKind.Absolute,out u)||u.Scheme!="https"||u.Host!=new Uri(Updater.PublicSite).Host||!u.AbsolutePath.StartsWith("/downloads/",StringComparison.Ordinal)||!u.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||u.UserInfo!=""||u.Fragment!=""||r.Bytes<1024||r.Bytes>30*1024*1024||!Regex.IsMatch(r.Sha256,"^[a-f0-9]{64}$"))throw new InvalidDataException("업데이트 주소 또는 파일 정보가 올바르지 않습니다.");
return r;}}
static class Updater{
public const string PublicSite="https://updates.example",Latest=PublicSite+"/releases/latest.json";
/// <summary>
/// This sets TLS 1.2 for the whole process. With redirects off, a 3xx response reaches
/// EnsureSuccessStatusCode and throws.
/// </summary>
static HttpClient Client(){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;var c=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});c.Timeout=TimeSpan.FromSeconds(30);return c;}
public static async Task<UpdateRelease> Check(){using(var c=Client()){var r=await c.GetAsync(Latest);r.EnsureSuccessStatusCode();return UpdateRelease.Parse(await r.Content.ReadAsStringAsync());}}
public static async Task<string> Download(UpdateRelease release){var dir=Path.Combine(Product.DataDirectory,"updates");Directory.CreateDirectory(dir);var final=Path.Combine(dir,"EVRINOR-PC-Setup-"+release.Version+".exe");var partial=final+".part";try{using(var c=Client())using(var r=await c.GetAsync(release.Url,HttpCompletionOption.ResponseHeadersRead))
{r.EnsureSuccessStatusCode();if(r.Content.Headers.ContentLength!=null&&r.Content.Headers.ContentLength!=release.Bytes)throw new InvalidDataException("파일 크기가 맞지 않습니다.");
// With Bytes of 2048, reading a 2049th byte throws before it is written, and a body ending at 2000
// bytes fails the final total check.
using(var stream=await r.Content.ReadAsStreamAsync())using(var output=File.Create(partial)){var buffer=new byte[32768];long total=0;int read;while((read=await stream.ReadAsync(buffer,0,buffer.Length))>0){total+=read;if(total>release.Bytes)throw new InvalidDataException("파일이 예상보다 큽니다.");await output.WriteAsync(buffer,0,read);}if(total!=release.Bytes)throw new InvalidDataException("다운로드가 완료되지 않았습니다.");}}
// The match is an exact string compare against the lowercase form Parse requires. The finally
// removes the .part file on any failure; after a successful Move it no longer exists.
if(Integrity.Sha256(partial)!=release.Sha256)throw new InvalidDataException("다운로드 파일 검증에 실패했습니다.");if(File.Exists(final))File.Delete(final);File.Move(partial,final);return final;}finally{if(File.Exists(partial))File.Delete(partial);}}
public static void OpenSite(){Process.Start(new ProcessStartInfo(PublicSite){UseShellExecute=true});}}}
