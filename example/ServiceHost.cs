// Example service host: does the service host program's part for the plug-ins and no more.  It is not the host
// program itself: it creates its mode's plug-ins, initializes them with itself as their controller, publishes them
// over .NET Remoting and starts them; on Enter, or when its input ends, it stops them.
using System;
using System.Collections;
using System.Configuration;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using Sage.ServiceHost;

namespace ExampleServiceHost
{
	public sealed class ServiceHost : IServiceHostController, IServiceHostConfiguration
	{
		/// <summary>
		/// The plug-ins of each mode, with the service name that each is published at.
		/// </summary>
		private static readonly String[,] WorkstationModePlugIns = {
			{ "WorkstationModeLocalMessageBoardProxy", "LocalMessageBoard.rem" },
			{ "WorkstationModeServerMessageBoardProxy", "WorkstationModeServerMessageBoard.rem" },
			{ "WorkstationModeNetworkBroadcastMessageBoardProxy", "WorkstationModeNetworkBroadcastMessageBoard.rem" },
			{ "WorkstationModeServiceHostState", "WorkstationModeServiceHostState.rem" } };
		private static readonly String[,] ServerModePlugIns = {
			{ "ServerModeLocalMessageBoardProxy", "ServerModeLocalMessageBoard.rem" },
			{ "ServerModeNetworkBroadcastMessageBoardProxy", "ServerModeNetworkBroadcastMessageBoard.rem" } };

		public static int Main( String[] args )
		{
			if( args.Length != 1 || ( args[0] != "server" && args[0] != "workstation" ) )
			{
				Console.Error.WriteLine( "usage: ServiceHost.exe server|workstation" );
				return 2;
			}
			ServiceHost host = new ServiceHost( args[0] == "server" ? OperatingMode.ServerMode : OperatingMode.WorkstationMode );
			host.Start();
			Console.ReadLine();
			host.Stop();
			return 0;
		}

		public ServiceHost( OperatingMode mode )
		{
			_mode = mode;
		}

		public void Start()
		{
			IDictionary properties = new Hashtable();
			properties["name"] = _mode.ToString();
			properties["port"] = ( _mode == OperatingMode.ServerMode ) ? Config.ServerModePort : Config.WorkstationModePort;
			BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();
			serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;
			_channel = new TcpChannel( properties, new BinaryClientFormatterSinkProvider(), serverSinkProvider );
			ChannelServices.RegisterChannel( _channel, false );

			String[,] plugIns = ( _mode == OperatingMode.ServerMode ) ? ServerModePlugIns : WorkstationModePlugIns;
			for( int i = 0; i < plugIns.GetLength( 0 ); i++ )
			{
				IServicePlugin plugIn = (IServicePlugin)Activator.CreateInstance( Type.GetType( "Sage.Messaging.Service." + plugIns[i, 0] + ", Sage.Messaging.Service", true ) );
				plugIn.Initialize( this, _mode );
				RemotingServices.Marshal( (MarshalByRefObject)plugIn, plugIns[i, 1] );
				plugIn.Start();
				_plugIns.Add( plugIn );
				Console.WriteLine( "{0} published at {1}", plugIns[i, 0], ( _mode == OperatingMode.ServerMode )
					? Config.FormatServerModeServiceUri( ServerName, plugIns[i, 1] ) : Config.FormatWorkstationModeServiceUri( plugIns[i, 1] ) );
			}
		}

		public void Stop()
		{
			foreach( IServicePlugin plugIn in _plugIns )
			{
				plugIn.Stop();
				RemotingServices.Disconnect( (MarshalByRefObject)plugIn );
			}
			_plugIns.Clear();
			ChannelServices.UnregisterChannel( _channel );
		}

		#region IServiceHostController implementation

		public ServerRequestResult ResultOfLastServerRequest { get; set; }

		public IServiceHostConfiguration Configuration
		{
			get
			{
				return this;
			}
		}

		/// <summary>
		/// Whether the server-mode host at ServerName answers on its port.
		/// </summary>
		public bool IsServerModeHostResponsive
		{
			get
			{
				try
				{
					new TcpClient( ServerName, Config.ServerModePort ).Close();
					return true;
				}
				catch( SocketException )
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Setting ServerName.
		/// </summary>
		public String ServerName
		{
			get
			{
				return ConfigurationManager.AppSettings["ServerName"];
			}
		}

		#endregion

		private readonly OperatingMode _mode;
		private readonly ArrayList _plugIns = new ArrayList();
		private TcpChannel _channel;
	}
}
