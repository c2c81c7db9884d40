/*
 * A WPF image control that shows a small logo from a local file or an http(s) URL whenever it is
 * loaded or its Uri changes, with reading and decoding done off the UI thread. Each new load
 * cancels the previous one and waits on a gate shared by all instances that lets four loads run at
 * once. Each load is capped at 2 MiB and eight seconds and produces a frozen bitmap decoded at 80
 * pixels wide, and any failure leaves the image empty.
 */
namespace EvvaDex.App;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
public sealed class IptvLogo : Image {
 public static readonly DependencyProperty UriProperty=DependencyProperty.Register(nameof(Uri),typeof(Uri),typeof(IptvLogo),new PropertyMetadata(null,Changed));
 /// <summary>
 /// Redirects are not followed, so a 3xx response fails the load; the client is shared by every
 /// instance.
 /// </summary>
 private static readonly HttpClient Client=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(6)};
 private static readonly SemaphoreSlim Gate=new(4);
 private CancellationTokenSource? _pending;
 public Uri? Uri{get=>(Uri?)GetValue(UriProperty);set=>SetValue(UriProperty,value);}
 public IptvLogo(){Loaded+=(_,_)=>Load();Unloaded+=(_,_)=>{_pending?.Cancel();Source=null;};}
 private static void Changed(DependencyObject d,DependencyPropertyChangedEventArgs e)=>((IptvLogo)d).Load();
 private async void Load() {
  // Cancelling and clearing first keeps a stale load from showing an old logo; while unloaded
  // nothing starts, and the Loaded handler retries later.
  _pending?.Cancel();Source=null;if(!IsLoaded||Uri is not {} uri)return;
  using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(8));_pending=timeout;
  // For HTTP the 2 MiB cap is checked twice, against the declared Content-Length and then against
  // the running total while streaming, because the header may be missing.
  try{var bitmap=await Task.Run(async()=>{await Gate.WaitAsync(timeout.Token);try{byte[] bytes;if(uri.IsFile){if(uri.IsUnc||new FileInfo(uri.LocalPath).Length>2097152)return null;bytes=await File.ReadAllBytesAsync(uri.LocalPath,timeout.Token);}else{if(uri.Scheme is not("http"or"https")||uri.UserInfo.Length>0)return null;using var response=await Client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,timeout.Token);if(!response.IsSuccessStatusCode||response.Content.Headers.ContentLength>2097152)return null;await using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);using var data=new MemoryStream();var buffer=new byte[8192];int read;while((read=await stream.ReadAsync(buffer,timeout.Token))>0){if(data.Length+read>2097152)return null;data.Write(buffer,0,read);}bytes=data.ToArray();}
   using var input=new MemoryStream(bytes);var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=80;image.StreamSource=input;image.EndInit();image.Freeze();return image;}finally{Gate.Release();}},timeout.Token);
  // The bitmap is shown only if this attempt did not time out and is still the current one, and
  // _pending is cleared only if no newer load has replaced it.
  if(!timeout.IsCancellationRequested&&ReferenceEquals(_pending,timeout))Source=bitmap;}catch(Exception ex)when(ex is not OutOfMemoryException){}finally{if(ReferenceEquals(_pending,timeout))_pending=null;}
 }
}
