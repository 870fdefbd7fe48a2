using System;

namespace EvvaRo.Utilities.Mjpeg{

	/// <summary>
	/// MjpegException class to wrap errors in the Mjpeg Class
	/// </summary>
	public class MjpegException : SystemException
	{
		/// <summary>
		/// Defaults to true in every constructor without a Continue argument. When false, Mjpeg
		/// stops its read loop after reporting the exception.
		/// </summary>
		private bool canContinue;
		
		#region Instantiators
		public MjpegException():this("",true,null){}

		public MjpegException(string message):this(message,true,null){}

		public MjpegException(bool Continue):this("",Continue,null){}

		public MjpegException(string message, bool Continue):this(message,Continue,null){}

		public MjpegException(string message, Exception inner):this(message,true,inner){}

		public MjpegException(bool Continue,Exception inner):this("",Continue,inner){}

		public MjpegException(string message, bool Continue, Exception inner):base(message,inner){
			canContinue=Continue;
		}
		#endregion
		/// <summary>
		/// This boolean value is true if the Mjpeg thread can continue, false if it will not continue (only read this if you 
		///	are handling an event and trying to modify flow, it is only set to false if the thread is cancelling or stopping)
		/// </summary>
		public bool CanContinue{
			get{return canContinue;}
		}
	}
}
