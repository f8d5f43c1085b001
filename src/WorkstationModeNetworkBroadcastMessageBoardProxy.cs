/*
 * Its policy broadcasts locally first, then forwards each message to the server's network
 * broadcast board.
 */
using Sage.ServiceHost;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// Summary description for WorkstationModeNetworkBroadcastMessageBoardProxy.
	/// </summary>
	internal class WorkstationModeNetworkBroadcastMessageBoardProxy : MessageBoardProxyBase
	{
		#region implementation
		/// <summary>
		/// Passing true makes calls set ResultOfLastServerRequest and track PostMessage callbacks
		/// in PostMessageReturnProxy objects.
		/// </summary>
		public WorkstationModeNetworkBroadcastMessageBoardProxy()
			: base( new WorkstationModeNetworkBroadcastMessageBoardProxyPolicy(), true )
		{
		}
		#endregion
	}
}
