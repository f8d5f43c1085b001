using System.Runtime.Remoting;
using Sage.Diagnostics;
using Sage.ServiceHost;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// Summary description for ServerModeLocalMessageBoardProxyPolicy.
	/// </summary>
	internal class ServerModeLocalMessageBoardProxyPolicy : MessageBoardProxyPolicyBase
	{
		#region IMessageBoardProxyPolicy implementation

		/// <summary>
		/// Tell the ServerModeLocalMessageBoardProxy what channel to use.
		/// </summary>
		/// <returns>ServerModeLocalMessageBoard object to use for all distributions that the ServerModeLocalMessageBoardProxy does as a message channel.</returns>
		public override IMessageChannel CreateMessageChannel()
		{
			VerboseTrace.WriteLine( this, "Invoked" );

			// Builds an in-process board. The proxy calls this once and keeps the result, so the
			// catalog is loaded on the first message.
			return new ServerModeLocalMessageBoard();
		}

		#endregion
	}
}
