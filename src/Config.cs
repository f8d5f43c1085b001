using System;
using System.Globalization;

using Sage.LinkedSourceCodeFiles.LS1.ServiceHost;
using Sage.Messaging;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// Summary description for Config.
	/// </summary>
	internal static class Config
	{
		/// <summary>
		/// Name of the workstation mode routing catalog folder
		/// </summary>
		public static String WorkstationModeRoutingCatalogFolder
		{
			// Rebuilt on every read from MessagingConfigLocator.RoutingCatalogFoldersPathName. The
			// invariant culture keeps the path the same whatever the thread culture is.
			// ServerModeLocalMessageBoard loads its catalog from the sibling ServerMode folder.
			get
			{
				return String.Format( CultureInfo.InvariantCulture, "{0}\\Sage.LS1.ServiceHost\\1.0\\WorkstationMode", MessagingConfigLocator.RoutingCatalogFoldersPathName );
			}
		}

		/// <summary>
		/// Name of the serve mode remoting catalog folder
		/// </summary>
		public static String ServerModeRoutingCatalogFolder
		{
			get
			{
				return String.Format( CultureInfo.InvariantCulture, "{0}\\Sage.LS1.ServiceHost\\1.0\\ServerMode", MessagingConfigLocator.RoutingCatalogFoldersPathName );
			}
		}

		/// <summary>
		/// URI for the LocalMessageBoard in workstation mode
		/// </summary>
		public static Uri WorkstationModeLocalMessageBoardUri( string name )
		{
			// Uses the same "LocalMessageBoard.rem" endpoint name that
			// SharedConstants.WorkstationModeLocalMessageBoardUri builds without a host name.
			return Sage.ServiceHost.Config.FormatWorkstationModeServiceUri( name, "LocalMessageBoard.rem" );
		}

		/// <summary>
		/// URI for the server mode LocalMessageBoard
		/// </summary>
		public static Uri ServerModeLocalMessageBoardUri( string name )
		{
			// WorkstationModeServerMessageBoardProxyPolicy connects to this URI with the
			// configured server name.
			return Sage.ServiceHost.Config.FormatServerModeServiceUri( name, "ServerModeLocalMessageBoard.rem" );
		}


		/// <summary>
		/// URI for the server mode NetworkBroadcastMessageBoard
		/// </summary>
		public static Uri ServerModeNetworkBroadcastMessageBoardUri( string name )
		{
			return Sage.ServiceHost.Config.FormatServerModeServiceUri( name, "ServerModeNetworkBroadcastMessageBoard.rem" );
		}
	}
}
