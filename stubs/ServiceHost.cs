// Stand-in for the service host's contract (Sage.ServiceHost): the interfaces that a host hands its plug-ins
// and the service URIs of its two modes.  The host program itself is not rebuilt; example/ plays its part.
using System;
using System.Configuration;
using System.Globalization;

namespace Sage.ServiceHost
{
	/// <summary>
	/// The mode that a service host runs its plug-ins in.
	/// </summary>
	public enum OperatingMode
	{
		WorkstationMode,
		ServerMode
	}

	/// <summary>
	/// How the last request of a workstation to its server ended.
	/// </summary>
	public enum ServerRequestResult
	{
		Success,
		FailedHostConnection
	}

	/// <summary>
	/// A plug-in that a service host creates, initializes, publishes and starts.
	/// </summary>
	public interface IServicePlugin
	{
		void Initialize( IServiceHostController serviceHostController, OperatingMode pluginOperatingMode );
		void Start();
		void Stop();
	}

	/// <summary>
	/// The host's settings that its plug-ins read.
	/// </summary>
	public interface IServiceHostConfiguration
	{
		/// <summary>
		/// Name of the machine that runs the server-mode host.
		/// </summary>
		String ServerName { get; }
	}

	/// <summary>
	/// The host, as its plug-ins see it.
	/// </summary>
	public interface IServiceHostController
	{
		ServerRequestResult ResultOfLastServerRequest { get; set; }
		IServiceHostConfiguration Configuration { get; }
		bool IsServerModeHostResponsive { get; }
	}

	/// <summary>
	/// Tells a workstation's clients about the state of the service host.
	/// </summary>
	public interface IServiceHostState
	{
		bool IsServerResponsive { get; }
	}

	/// <summary>
	/// The URIs of the services that the hosts publish: tcp://NAME:PORT/SERVICE, the port a setting for each mode.
	/// </summary>
	public static class Config
	{
		/// <summary>
		/// Port of the workstation-mode host (setting WorkstationModePort).
		/// </summary>
		public static int WorkstationModePort
		{
			get
			{
				return Int32.Parse( ConfigurationManager.AppSettings["WorkstationModePort"], CultureInfo.InvariantCulture );
			}
		}

		/// <summary>
		/// Port of the server-mode host (setting ServerModePort).
		/// </summary>
		public static int ServerModePort
		{
			get
			{
				return Int32.Parse( ConfigurationManager.AppSettings["ServerModePort"], CultureInfo.InvariantCulture );
			}
		}

		public static Uri FormatWorkstationModeServiceUri( String name, String service )
		{
			return FormatServiceUri( name, WorkstationModePort, service );
		}

		/// <summary>
		/// URI of a service of this machine's workstation-mode host.
		/// </summary>
		public static Uri FormatWorkstationModeServiceUri( String service )
		{
			return FormatWorkstationModeServiceUri( "localhost", service );
		}

		public static Uri FormatServerModeServiceUri( String name, String service )
		{
			return FormatServiceUri( name, ServerModePort, service );
		}

		private static Uri FormatServiceUri( String name, int port, String service )
		{
			return new Uri( String.Format( CultureInfo.InvariantCulture, "tcp://{0}:{1}/{2}", name, port, service ) );
		}
	}
}
