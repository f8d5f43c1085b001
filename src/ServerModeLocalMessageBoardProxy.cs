using Sage.ServiceHost;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// ServerModeLocalMessageBoardProxy is an IMessageBoard that should be refered to as the "LocalMessageBoard" internally
	/// and which shares the same messaging space as the existing LocalMessageBoard.
	/// </summary>
	internal class ServerModeLocalMessageBoardProxy : MessageBoardProxyBase
	{

		#region implementation
		/// <summary>
		/// false: calls through this proxy never update the controller status and never wrap post
		/// callbacks.
		/// </summary>
		public ServerModeLocalMessageBoardProxy()
			: base( new ServerModeLocalMessageBoardProxyPolicy(), false )
		{
		}
		#endregion
	}
}
