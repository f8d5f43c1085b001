// Stand-in for Windows' Terminal Services calls (Sage.PInvoke), which these machines lack.  Whether Terminal
// Services runs in application-server mode, the console session and the sessions come from settings; LogOn and
// LogOff change the sessions and raise the events that WTSWaitSystemEvent waits for.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace Sage.PInvoke
{
	public enum WtsConnectStateClass
	{
		WTSActive,
		WTSListen
	}

	public enum WtsInfoClass
	{
		WTSUserName
	}

	[StructLayout( LayoutKind.Sequential )]
	public struct WtsSessionInfo
	{
		public uint SessionID;
		public WtsConnectStateClass State;
	}

	public static class TerminalServices
	{
		/// <summary>
		/// Setting TerminalServicesAppServerMode.
		/// </summary>
		public static bool IsInstalledInAppServerMode { get; set; } = Boolean.Parse( ConfigurationManager.AppSettings["TerminalServicesAppServerMode"] );
	}

	public static class Kernel32
	{
		/// <summary>
		/// Setting TerminalServicesConsoleSessionId.
		/// </summary>
		public static uint WTSGetActiveConsoleSessionId()
		{
			return UInt32.Parse( ConfigurationManager.AppSettings["TerminalServicesConsoleSessionId"], CultureInfo.InvariantCulture );
		}
	}

	public static class Wtsapi32
	{
		private const uint WtsEventFlush = 2147483648;
		private const uint WtsEventLogon = 32;
		private const uint WtsEventLogoff = 64;

		/// <summary>
		/// Sessions of setting TerminalServicesSessions: "ID,USER,STATE;...".
		/// </summary>
		static Wtsapi32()
		{
			foreach( String session in ConfigurationManager.AppSettings["TerminalServicesSessions"].Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries ) )
			{
				String[] fields = session.Split( ',' );
				AddSession( UInt32.Parse( fields[0], CultureInfo.InvariantCulture ), fields[1], (WtsConnectStateClass)Enum.Parse( typeof( WtsConnectStateClass ), fields[2] ) );
			}
		}

		public static void LogOn( uint sessionId, String userName )
		{
			lock( _sessions )
			{
				AddSession( sessionId, userName, WtsConnectStateClass.WTSActive );
				RaiseEvent( WtsEventLogon );
			}
		}

		public static void LogOff( uint sessionId )
		{
			lock( _sessions )
			{
				_sessions.RemoveAll( session => session.Key.SessionID == sessionId );
				RaiseEvent( WtsEventLogoff );
			}
		}

		public static bool WTSEnumerateSessions( IntPtr server, int reserved, int version, ref IntPtr sessionInfos, ref uint count )
		{
			lock( _sessions )
			{
				int size = Marshal.SizeOf( typeof( WtsSessionInfo ) );
				sessionInfos = Marshal.AllocHGlobal( size * Math.Max( 1, _sessions.Count ) );
				count = (uint)_sessions.Count;
				for( int i = 0; i < _sessions.Count; i++ )
				{
					Marshal.StructureToPtr( _sessions[i].Key, sessionInfos + i * size, false );
				}
				return true;
			}
		}

		/// <summary>
		/// The user name of a session, false for a session that does not exist.
		/// </summary>
		public static bool WTSQuerySessionInformation( IntPtr server, uint sessionId, WtsInfoClass infoClass, ref IntPtr buffer, ref int bytesReturned )
		{
			lock( _sessions )
			{
				int index = _sessions.FindIndex( session => session.Key.SessionID == sessionId );
				if( index < 0 )
				{
					return false;
				}
				buffer = Marshal.StringToHGlobalAuto( _sessions[index].Value );
				bytesReturned = ( _sessions[index].Value.Length + 1 ) * Marshal.SystemDefaultCharSize;
				return true;
			}
		}

		public static void WTSFreeMemory( IntPtr memory )
		{
			Marshal.FreeHGlobal( memory );
		}

		/// <summary>
		/// Waits for a logon or logoff, or for an event that came while no caller waited.  A call with the flush flag
		/// returns at once and releases the callers that wait.
		/// </summary>
		public static bool WTSWaitSystemEvent( IntPtr server, uint eventMask, out uint eventFlags )
		{
			lock( _sessions )
			{
				eventFlags = 0;
				if( ( eventMask & WtsEventFlush ) != 0 )
				{
					RaiseEvent( WtsEventFlush );
				}
				else if( _pendingEvents != 0 )
				{
					eventFlags = _pendingEvents;
					_pendingEvents = 0;
				}
				else
				{
					long generation = _eventGeneration;
					_waitingCallers++;
					while( generation == _eventGeneration )
					{
						Monitor.Wait( _sessions );
					}
					_waitingCallers--;
					eventFlags = _lastEvent;
				}
				return true;
			}
		}

		private static void AddSession( uint sessionId, String userName, WtsConnectStateClass state )
		{
			WtsSessionInfo sessionInfo = new WtsSessionInfo();
			sessionInfo.SessionID = sessionId;
			sessionInfo.State = state;
			_sessions.Add( new KeyValuePair<WtsSessionInfo, String>( sessionInfo, userName ) );
		}

		private static void RaiseEvent( uint eventFlag )
		{
			if( _waitingCallers == 0 )
			{
				_pendingEvents |= eventFlag;
			}
			else
			{
				_lastEvent = eventFlag;
				_eventGeneration++;
				Monitor.PulseAll( _sessions );
			}
		}

		private static readonly List<KeyValuePair<WtsSessionInfo, String>> _sessions = new List<KeyValuePair<WtsSessionInfo, String>>();
		private static uint _pendingEvents;
		private static uint _lastEvent;
		private static long _eventGeneration;
		private static int _waitingCallers;
	}
}
