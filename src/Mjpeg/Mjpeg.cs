using System;
using System.Drawing;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using EvvaRo.Utilities;
namespace EvvaRo.Utilities.Mjpeg{
	/// <summary>
	/// Class for streaming Mjpeg video from an HTTP source.  Instantiate with the URL of a source,  then wire an ImageEvent handler,  and call Start to begin
	/// streaming images. Optionally pass in a state object that will be available in the ImageEvent events
	/// <seealso cref="Stop"/>
	/// </summary>
	public class Mjpeg{
		public delegate void ImageHandler(Bitmap bitmap,object state);
		public delegate void ExceptionHandler(SystemException ex, object state);
		/// <summary>
		/// Started through BeginInvoke, so MainLoop and every handler call run off the caller's
		/// thread.
		/// </summary>
		private delegate void RunThread();
		
		private Uri url;
		private RunThread thread;
		private NetworkCredential credential=null;
		private object state=null;

        private ImageHandler imageHandler;
        private ExceptionHandler exceptionHandler;
        
		/// <summary>
		/// Instantiate an Mjpeg stream reader
		/// </summary>
		/// <param name="url">The URL to stream from</param>
		public Mjpeg(string url):this(new Uri(url)){}

		/// <summary>
		/// Instantiate an Mjpeg stream reader
		/// </summary>
		/// <param name="url">The URL to stream from</param>
		public Mjpeg(Uri url){
			this.url=url;
			this.thread=new RunThread(MainLoop);
		}
		/// <summary>
		/// Instantiate an Mjpeg stream reader, and set a state variable that is shared with the events
		/// </summary>
		/// <param name="url">The URL to stream from</param>
		/// <param name="state">A variable that will be sent to as the state object in the ImageEvents</param>
		public Mjpeg(string url,object state):this(url){
			this.state=state;
		}
		/// <summary>
		/// Instantiate an Mjpeg stream reader
		/// </summary>
		/// <param name="url">The URL to stream from</param>
		/// <param name="state">A variable that will be sent to as the state object in the ImageEvents</param>
		public Mjpeg(Uri url,object state):this(url){
			this.state=state;
		}

		
		#region Events
		/// <summary>
		/// This event handles new bitmaps in the mjpeg stream, wire it and get a new bitmap every time this event is raised
		/// A Mjpeg.ImageHandler is a (System.Drawing.Bitmap,object) function
		/// </summary>
		public event ImageHandler ImageEvent{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{
				imageHandler+=value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{
				imageHandler-=value;
			}
		}
		/// <summary>
		/// This event is raised when something causes the Mjpeg object to throw an error
		/// A Mjpeg.ExceptionHandler is a (SystemException,object) function
		/// </summary>
		public event ExceptionHandler ExceptionEvent{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add{
				exceptionHandler+=value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove{
				exceptionHandler-=value;
			}
		}
		#endregion
		/// <summary>
		/// Start a thread running and get images streaming.  You should have your event handlers for images wired up at this point
		/// <seealso cref="Mjpeg.ImageEvent"/>
		/// </summary>
		public void Start(){
			thread.BeginInvoke(null,null);
		}

		/// <summary>
		/// Held while handlers run and while Stop clears them. Once Stop has the lock, no handler
		/// call is in progress.
		/// </summary>
		private object SyncHandle=new object();
		private bool finished=false;
		/// <summary>
		/// Stop the thread reading the mjpeg stream and release it
		/// </summary>
		public void Stop(){
			// The loops check this flag only between frames and between connections, so a read
			// that is blocked completes first.
			finished=true;
			lock (SyncHandle){
				imageHandler=null;
				exceptionHandler=null;
			}
		}
		/// <summary>
		/// If you're streaming from a site that will only allow you to see the material when authenticating, use this to pass the required credentials
		/// </summary>
		public NetworkCredential Credential{
			get{ return credential; }
			set{ credential=value; }
		}
		
		#region Event Invokes
		/// <summary>
		/// Handlers run on the streaming thread while SyncHandle is held, so a slow handler delays
		/// the next frame and Stop. Nothing here disposes the Bitmap.
		/// </summary>
		private void OnImageReady(Bitmap image){
			lock (SyncHandle){
				if (imageHandler!=null) imageHandler(image,state);
			}
		}
		private void OnException(SystemException ex){
			lock (SyncHandle){
				if (exceptionHandler!=null) exceptionHandler(ex,state);
			}
		}
		#endregion
		/// <summary>
		/// Reconnects until Stop or a non-continuable MjpegException. Other SystemExceptions are
		/// reported and a new request is made.
		/// </summary>
		private void MainLoop(){
			while (!finished){
				HttpWebResponse resp=null;
				MixedReader stream=null;
				HttpWebRequest req=null;
				try{
					req=(HttpWebRequest)WebRequest.Create(url);
					req.Credentials=credential;
					try{resp=(HttpWebResponse)req.GetResponse();}
					catch(WebException ex){throw new MjpegException("Error in HttpWebResponse.",false,ex);}
					string contentType=resp.Headers[HttpResponseHeader.ContentType];
					if (!contentType.StartsWith("multipart/x-mixed-replace"))
						throw new MjpegException(string.Format("Wrong Content-Type: {0}.",contentType),false);
					// Takes the boundary parameter, with or without quotes. Parts in the body are
					// delimited by "--" plus that value, e.g. boundary=frame gives "--frame".
					string boundary=Regex.Match(contentType,"boundary=\"?(.*?)\"?$").Groups[1].Value;
					if (!boundary.StartsWith("--")) boundary="--"+boundary;
					stream=new MixedReader(resp.GetResponseStream());
					StreamData(stream,boundary);
				}
				catch (MjpegException ex){
					if (!ex.CanContinue){
						// Rebuilt with the same inner exception so handlers still see the cause,
						// with " Cannot Continue." appended.
						ex=new MjpegException(ex.Message+" Cannot Continue.",false,ex.InnerException);//send a new exception with the proper inner exception
						finished=true;
					}
					OnException(ex);
				}
				catch(SystemException sysex){
					OnException(sysex);
				}
				finally{
					// Each attempt releases its response, stream and request before the next
					// connection.
					if (resp!=null) resp.Close();
					if (stream!=null) stream.Close();
					if (req!=null) req.Abort();
				}
			}


		}
		/// <summary>
		/// Expects each part as a boundary line, then a Content-Type line, then either a
		/// Content-Length line and a blank line, or a blank line alone. In the second case the body
		/// runs up to the next boundary.
		/// </summary>
		private void StreamData(MixedReader stream, string boundary){
			while (!finished){
				string boundaryLine=stream.ReadLine();
				string typeHeader=stream.ReadLine();
				string lengthHeader=stream.ReadLine();
				byte[] buffer;
				if (lengthHeader!=""){//Length header is present
					stream.ReadLine();//Should be blank
					// Takes the first run of digits: "Content-Length: 5120" gives 5120.
					int length=Convert.ToInt32(Regex.Match(lengthHeader,@"\d+").Value);
					buffer=ReadBlock(stream,length);
				}
				else{//No length header, read to boundary
					buffer=stream.ReadToDelimiter(boundary);
				}
				// Consumes the line ending after the body, so the next pass starts on the boundary
				// line.
				stream.ReadLine();
				Bitmap bmp=new Bitmap(new System.IO.MemoryStream(buffer));
				OnImageReady(bmp);
			}
		}
		/// <summary>
		/// Returns fewer than length bytes if the stream ends early, and an empty array for a
		/// length of 0. Chunks are capped at 81920 bytes.
		/// </summary>
		private static byte[] ReadBlock(MixedReader stream,int length){
			System.IO.MemoryStream ms=new System.IO.MemoryStream();
			byte[] chunk=new byte[Math.Min(length,81920)];
			int remaining=length;
			while (remaining>0){
				int r=stream.Read(chunk,0,Math.Min(chunk.Length,remaining));
				if (r==0) break;
				ms.Write(chunk,0,r);
				remaining-=r;
			}
			return ms.ToArray();
		}
	}
}
