/*
 * Prints the width and height of the first FRAMES frames (5 if not given) of an MJPEG stream, with
 * optional credentials. Frames arrive through ImageEvent, and the main thread blocks on a
 * ManualResetEvent until enough frames have arrived or an error has CanContinue false. The exit
 * code is 0 when all frames were printed, 1 otherwise, and 2 for missing arguments.
 */
using System;
using System.Net;
using System.Threading;
using EvvaRo.Utilities.Mjpeg;

/// <summary>
/// Prints the size of each frame of an MJPEG stream: Example.exe URL [FRAMES] [USER PASSWORD]
/// </summary>
public static class Program{
	public static int Main(string[] args){
		if (args.Length==0){
			Console.WriteLine("usage: Example.exe URL [FRAMES] [USER PASSWORD]");
			return 2;
		}
		int frames=args.Length>1?int.Parse(args[1]):5;
		int count=0;
		ManualResetEvent done=new ManualResetEvent(false);
		Mjpeg mjpeg=new Mjpeg(args[0],"example");
		if (args.Length>3) mjpeg.Credential=new NetworkCredential(args[2],args[3]);
		mjpeg.ImageEvent+=(bitmap,state)=>{
			// The count check stops frames that arrive after done is set from being printed, but
			// each of them is still disposed.
			if (count<frames) Console.WriteLine("frame {0}: {1}x{2}",++count,bitmap.Width,bitmap.Height);
			bitmap.Dispose();
			if (count==frames) done.Set();
		};
		mjpeg.ExceptionEvent+=(ex,state)=>{
			Console.WriteLine("{0}: {1}",ex.GetType().FullName,ex.Message);
			MjpegException mex=ex as MjpegException;
			// Errors that can continue are only printed, and waiting goes on.
			if (mex!=null&&!mex.CanContinue) done.Set();
		};
		mjpeg.Start();
		done.WaitOne();
		mjpeg.Stop();
		return count==frames?0:1;
	}
}
