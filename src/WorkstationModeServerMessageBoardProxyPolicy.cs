using System.Runtime.Remoting;
using Sage.Diagnostics;
using Sage.ServiceHost;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// Summary description for WorkstationModeServerMessageBoardProxyPolicy.
	/// </summary>
	internal class WorkstationModeServerMessageBoardProxyPolicy : MessageBoardProxyPolicyBase
	{
		#region IMessageBoardProxyPolicy implementation

		/// <summary>
		/// Tell the WorkstationModeServerMessageBoardProxy what channel to use.
		/// </summary>
		/// <returns>Remoting proxy for ServerModeLocalMessageBoard object to use for all distributions that the
		/// WorkstationModeServerMessageBoardProxy does as a message channel.</returns>
		public override IMessageChannel CreateMessageChannel()
		{
			// The server name is read from the controller when the channel is first needed, so
			// Initialize must come first. RemotingServices.Connect builds the proxy without
			// contacting the server.
			VerboseTrace.WriteLine( this, "Invoked" );

			// Launch a remoting channel to the server
			return RemotingServices.Connect( typeof(IMessageChannel), Config.ServerModeLocalMessageBoardUri( _controller.Configuration.ServerName ).ToString() ) as IMessageChannel;
		}

		#endregion
	}
}
