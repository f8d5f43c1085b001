/*
 * A MessageBoardProxyBase configured with a policy that builds a
 * ServerModeNetworkBroadcastMessageChannel carrying the service host controller.
 */
using Sage.ServiceHost;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// Summary description for ServerModeNetworkBroadcastMessageBoardProxy.
	/// </summary>
	internal class ServerModeNetworkBroadcastMessageBoardProxy : MessageBoardProxyBase
	{
		#region implementation

		/// <summary>
		/// Passing false means calls never set ResultOfLastServerRequest or wrap PostMessage
		/// callbacks.
		/// </summary>
		public ServerModeNetworkBroadcastMessageBoardProxy()
			: base( new ServerModeNetworkBroadcastMessageBoardProxyPolicy(), false )
		{
		}

		#endregion
	}
}
