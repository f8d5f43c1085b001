// Stand-in for the tracing library (Sage.Diagnostics): each level writes the formatted line,
// with its level and the source's type, through System.Diagnostics.Trace.
using System;
using System.Diagnostics;
using System.Globalization;

namespace Sage.Diagnostics
{
	internal static class TraceLine
	{
		public static void Write( String level, Object source, String format, Object[] args )
		{
			String message = ( args == null || args.Length == 0 ) ? format : String.Format( CultureInfo.InvariantCulture, format, args );
			Trace.WriteLine( message, String.Format( CultureInfo.InvariantCulture, "{0} {1}", level, source.GetType().FullName ) );
		}
	}

	public static class VerboseTrace
	{
		public static void WriteLine( Object source, String format, params Object[] args )
		{
			TraceLine.Write( "Verbose", source, format, args );
		}
	}

	public static class InfoTrace
	{
		public static void WriteLine( Object source, String format, params Object[] args )
		{
			TraceLine.Write( "Info", source, format, args );
		}
	}

	public static class WarningTrace
	{
		public static void WriteLine( Object source, String format, params Object[] args )
		{
			TraceLine.Write( "Warning", source, format, args );
		}
	}

	public static class ErrorTrace
	{
		public static void WriteLine( Object source, String format, params Object[] args )
		{
			TraceLine.Write( "Error", source, format, args );
		}
	}
}
