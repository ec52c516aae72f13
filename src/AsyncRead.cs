/*
 * Starts one Stream.Read on a thread-pool thread as soon as it is constructed, and lets the caller
 * block for the byte count later.
 */
using System.Threading;
using System.IO;

namespace ValreVio
{
	public class AsyncRead
	{
		private ManualResetEvent handle;
		private Stream stream;
		private byte[] array;
		private int offset;
		private int count;
		private int result;
		private System.Exception error;

		public AsyncRead( Stream stream, byte[] array, int offset, int count )
		{
			this.stream = stream;
			this.array = array;
			this.offset = offset;
			this.count = count;
			handle = new ManualResetEvent( false );

			// Queue asynchronous read operation
			ThreadPool.QueueUserWorkItem( new WaitCallback( AsyncReadCallback ), this );
		}

		private static void AsyncReadCallback( object state )
		{
			AsyncRead asyncState = (AsyncRead)state;
			try
			{
				asyncState.result = asyncState.stream.Read( asyncState.array, asyncState.offset, asyncState.count );
			}
			catch( System.Exception e )
			{
				// Kept for EndRead, which throws it on the caller's thread.
				asyncState.error = e;
			}
			finally
			{
				asyncState.handle.Set();
			}
		}

		public int EndRead()
		{
			// Blocks until the worker sets the event after its read, so the count is final; the
			// caller must not touch the stream or buffer before this returns. A failed read
			// throws its exception here.
			handle.WaitOne();
			handle.Close();
			if( error != null )
				throw error;
			return result;
		}
	}
}
