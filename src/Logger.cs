using System;
using System.IO;
using System.Text;

namespace NeoBuilder
{
	public interface Logger
	{
		void WriteLine( Log.Severity severity, string line, params object[] pars);
	}

	// StreamLogger; writes to both console and to a stream
	internal class StreamLogger : Logger
	{
		public StreamWriter DstStream;
		public StreamLogger( string filename ) {
			// Overwrites any existing file, and text is written as ASCII, so characters outside
			// that range do not survive.
			DstStream = new StreamWriter( filename, false, Encoding.ASCII );
		}
		public void WriteLine( Log.Severity severity, string line, params object[] pars ) {
			// The line is a composite format string, so literal braces in it must be doubled.
			string str = string.Format( line, pars );
			Console.WriteLine( str );
			if ( DstStream != null ) {
				DstStream.WriteLine( str );
				// Flushing after every line keeps the file current if the process stops early.
				DstStream.Flush();
			}
		}
		public void Close() {
			DstStream.Close();
		}
	}

	public class Log {
		// Static log class, that we can route to stream or file depending on whats needed
		public static Logger DstStreamInfo;
		public static Logger DstStreamError;

		public delegate void RomsetEvent( string name );
		public static event RomsetEvent CorrectRomsetAddedEvent;
		public static event RomsetEvent ErrorRomsetAddedEvent;
		public static void CorrectRomsetAdded( string rs ) {
			CorrectRomsetAddedEvent( rs );
		}
		public static void ErrorRomsetAdded( string rs ) {
			ErrorRomsetAddedEvent( rs );
		}

		public enum Severity {
			INFO,
			ERROR
		};
		public static void WriteLine( Severity severity, string line, params object[] pars ) {
			if ( severity == Severity.ERROR ) {
				// Only send error messages to the stream that logs errors
				DstStreamError.WriteLine( severity, line, pars );
			} else {
				DstStreamInfo.WriteLine( severity, line, pars );
			}
		}
	}
}
