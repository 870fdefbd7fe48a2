/*
 * xUnit tests that run Mjpeg against an HttpListener on loopback. Serve finds a free port, answers
 * each request on its own thread with the test's handler, and returns an Mjpeg that Record has
 * wired to collect frame sizes and errors into shared lists. Jpeg, Pad and Send build the
 * multipart stream, and tests call WaitFor on the lists before asserting. Dispose closes the
 * listener, which also ends the accept thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvvaRo.Utilities.Mjpeg;
using Xunit;

namespace Tests{
	public class MjpegTests : IDisposable{
		private HttpListener listener=new HttpListener();
		private string url;
		/// <summary>
		/// Written from the Mjpeg event threads, so every Add is done under a lock on the list.
		/// </summary>
		private List<Size> frames=new List<Size>();
		private List<SystemException> errors=new List<SystemException>();

		public void Dispose(){
			listener.Close();
		}

		/// <summary>
		/// Serves each request on 127.0.0.1 with handle (the context and the request's number from 0) and returns a recording Mjpeg for it
		/// </summary>
		private Mjpeg Serve(Action<HttpListenerContext,int> handle,object state=null){
			// Port 0 makes the OS pick a free port, which is read back and then released for
			// HttpListener to bind.
			TcpListener free=new TcpListener(IPAddress.Loopback,0);
			free.Start();
			url=string.Format("http://127.0.0.1:{0}/cam.mjpg",((IPEndPoint)free.LocalEndpoint).Port);
			free.Stop();
			// Removing the file name leaves the prefix ending in "/", as HttpListener prefixes
			// require.
			listener.Prefixes.Add(url.Replace("cam.mjpg",""));
			listener.Start();
			new Thread(()=>{
				for (int n=0;;n++){
					HttpListenerContext ctx;
					try{ ctx=listener.GetContext(); }
					catch(Exception){ return; }
					// The copy gives each handler thread its own request number instead of the
					// changing loop variable.
					int number=n;
					// One thread per request keeps a handler that sleeps forever from blocking
					// reconnects.
					new Thread(()=>{
						// Closing the response ends the stream, which Mjpeg sees as end of stream.
						try{ handle(ctx,number); ctx.Response.Close(); }
						catch(Exception){}//the client went away
					}){IsBackground=true}.Start();
				}
			}){IsBackground=true}.Start();
			return Record(new Mjpeg(url,state));
		}

		/// <summary>
		/// Records the frames' sizes and the errors of mjpeg
		/// </summary>
		private Mjpeg Record(Mjpeg mjpeg){
			mjpeg.ImageEvent+=(bmp,s)=>{ lock (frames) frames.Add(bmp.Size); };
			mjpeg.ExceptionEvent+=(ex,s)=>{ lock (errors) errors.Add(ex); };
			return mjpeg;
		}

		private static byte[] Jpeg(int width,int height){
			using (Bitmap bmp=new Bitmap(width,height)){
				MemoryStream ms=new MemoryStream();
				bmp.Save(ms,ImageFormat.Jpeg);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Writes each jpeg as a part of a multipart/x-mixed-replace response, with or without its Content-Length
		/// </summary>
		private static void Send(HttpListenerContext ctx,bool withLength,params byte[][] jpegs){
			ctx.Response.ContentType="multipart/x-mixed-replace; boundary=myboundary";
			Stream output=ctx.Response.OutputStream;
			foreach (byte[] jpeg in jpegs){
				string header="--myboundary\r\nContent-Type: image/jpeg\r\n";
				if (withLength) header+="Content-Length: "+jpeg.Length+"\r\n";
				byte[] head=Encoding.ASCII.GetBytes(header+"\r\n");
				output.Write(head,0,head.Length);
				output.Write(jpeg,0,jpeg.Length);
				// The CRLF after the image separates it from the next boundary line, and Flush
				// pushes each part out at once.
				output.Write(new byte[]{13,10},0,2);
				output.Flush();
			}
		}

		/// <summary>
		/// Pads a jpeg to length bytes with a comment segment after its start marker
		/// </summary>
		private static byte[] Pad(byte[] jpeg,int length){
			// The result is the start marker, a comment segment of n bytes and the jpeg without
			// its own start marker, which adds up to length. The segment's length field n-2 counts
			// itself but not the marker. For example, a 900-byte jpeg padded to 1022 gives n=122
			// and a field of 120, so n must be at least 4.
			int n=length-jpeg.Length;
			byte[] ret=new byte[length];
			Array.Copy(new byte[]{0xFF,0xD8,0xFF,0xFE,(byte)((n-2)>>8),(byte)(n-2)},ret,6);
			Array.Copy(jpeg,2,ret,n+2,jpeg.Length-2);
			return ret;
		}

		private static void WaitFor(Func<bool> condition){
			// SpinUntil returns false if the condition is still false after 10 seconds.
			Assert.True(SpinWait.SpinUntil(condition,10000),"timed out");
		}

		private static Size[] Sizes(params int[] wh){
			Size[] ret=new Size[wh.Length/2];
			// Values are read as width, height pairs, and a trailing odd value is ignored.
			for (int i=0;i<ret.Length;i++) ret[i]=new Size(wh[2*i],wh[2*i+1]);
			return ret;
		}

		[Fact]
		public void FramesWithContentLengthArriveInOrderWithTheState(){
			object state=new object();
			object seen=null;
			Mjpeg mjpeg=Serve((ctx,n)=>{
				Send(ctx,true,Jpeg(64,48),Jpeg(32,24),Jpeg(16,12));
				// Keeping the response open means the stream never ends, so no end-of-stream error
				// is recorded.
				Thread.Sleep(Timeout.Infinite);
			},state);
			mjpeg.ImageEvent+=(bmp,s)=>seen=s;
			mjpeg.Start();
			WaitFor(()=>frames.Count>=3);
			mjpeg.Stop();
			Assert.Equal(Sizes(64,48,32,24,16,12),frames);
			Assert.Same(state,seen);
			Assert.Empty(errors);
		}

		[Fact]
		public void FramesWithoutContentLengthArriveWhenABoundaryStartsAtABlockEdge(){
			//the reader searches blocks of 1024 bytes: these boundaries start at the first byte of the second block and in the last bytes of the first
			Mjpeg mjpeg=Serve((ctx,n)=>{
				// Padding gives those parts a fixed size, so where the following boundaries fall
				// does not depend on how large the encoder's output is.
				Send(ctx,false,Jpeg(64,48),Pad(Jpeg(32,24),1022),Jpeg(16,12),Pad(Jpeg(48,36),1015),Jpeg(16,12),Jpeg(8,6));
				Thread.Sleep(Timeout.Infinite);
			});
			mjpeg.Start();
			WaitFor(()=>frames.Count>=5);
			mjpeg.Stop();
			Assert.Equal(Sizes(64,48,32,24,16,12,48,36,16,12),frames);
			Assert.Empty(errors);
		}

		[Fact]
		public void AStreamThatEndsIsReportedAndReadAgain(){
			Mjpeg mjpeg=Serve((ctx,n)=>{
				// Request 0 returns after two frames, so its response closes and Mjpeg has to
				// reconnect, which becomes request 1.
				if (n==0) Send(ctx,true,Jpeg(64,48),Jpeg(32,24));
				else{
					Send(ctx,true,Jpeg(16,12));
					Thread.Sleep(Timeout.Infinite);
				}
			});
			mjpeg.Start();
			WaitFor(()=>frames.Count>=3);
			mjpeg.Stop();
			Assert.Equal(Sizes(64,48,32,24,16,12),frames);
			Assert.IsType<EndOfStreamException>(Assert.Single(errors));
		}

		[Fact]
		public void BasicAuthenticationNeedsTheCredential(){
			// The header a client sends for user "user" and password "secret".
			string expected="Basic "+Convert.ToBase64String(Encoding.ASCII.GetBytes("user:secret"));
			Action<HttpListenerContext,int> handle=(ctx,n)=>{
				if (ctx.Request.Headers["Authorization"]!=expected){
					ctx.Response.StatusCode=401;
					ctx.Response.AddHeader("WWW-Authenticate","Basic realm=\"cam\"");
					return;
				}
				Send(ctx,true,Jpeg(32,24));
				Thread.Sleep(Timeout.Infinite);
			};
			Mjpeg mjpeg=Serve(handle);
			mjpeg.Start();
			WaitFor(()=>errors.Count>0);
			Assert.False(((MjpegException)errors[0]).CanContinue);
			Assert.Empty(frames);

			errors.Clear();
			// A second reader on the same URL, this time sending the credential the handler
			// expects.
			mjpeg=Record(new Mjpeg(url));
			mjpeg.Credential=new NetworkCredential("user","secret");
			mjpeg.Start();
			WaitFor(()=>frames.Count>0);
			mjpeg.Stop();
			Assert.Equal(Sizes(32,24),frames);
		}

		[Fact]
		public void AnotherContentTypeEndsWithAnError(){
			Mjpeg mjpeg=Serve((ctx,n)=>{
				ctx.Response.ContentType="text/html";
				ctx.Response.OutputStream.Write(Jpeg(32,24),0,10);
			});
			mjpeg.Start();
			WaitFor(()=>errors.Count>0);
			// The pause gives a retry time to add a second error, which Assert.Single would then
			// catch.
			Thread.Sleep(300);
			MjpegException ex=Assert.IsType<MjpegException>(Assert.Single(errors));
			Assert.Contains("text/html",ex.Message);
			Assert.False(ex.CanContinue);
			Assert.Empty(frames);
		}

		[Fact]
		public void NoFrameAfterStopReturns(){
			Mjpeg mjpeg=Serve((ctx,n)=>{
				while (true){
					Send(ctx,true,Jpeg(32,24));
					Thread.Sleep(10);
				}
			});
			mjpeg.Start();
			WaitFor(()=>frames.Count>0);
			mjpeg.Stop();
			int count;
			// Counts under the lock, because frames may still be added by an event thread.
			lock (frames) count=frames.Count;
			Thread.Sleep(300);
			Assert.Equal(count,frames.Count);
		}
	}
}
