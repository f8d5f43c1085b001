using Sage.ServiceHost;
using Sage.Diagnostics;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// Summary description for ServerModeNetworkBroadcastMessageBoardProxyPolicy.
	/// </summary>
	internal class ServerModeNetworkBroadcastMessageBoardProxyPolicy : MessageBoardProxyPolicyBase
	{
		#region IMessageBoardProxyPolicy implementation

		/// <summary>
		/// Tell the ServerModeNetworkBroadcastMessageBoardProxy what channel to use.
		/// </summary>
		/// <returns>ServerModeLocalMessageBoard object to use for all distributions that the ServerModeNetworkBroadcastMessageBoardProxy does as a message channel.</returns>
		public override IMessageChannel CreateMessageChannel()
		{
			VerboseTrace.WriteLine( this, "Invoked" );

			ServerModeNetworkBroadcastMessageChannel channel = new ServerModeNetworkBroadcastMessageChannel();
			// The channel receives the controller as it stands when the channel is created. The
			// proxy creates the channel on the first message, after Initialize has set the
			// controller.
			channel.Controller = _controller;
			
			return channel;
		}

		#endregion
	}
}
