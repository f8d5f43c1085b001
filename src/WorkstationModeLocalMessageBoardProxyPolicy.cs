using System.Runtime.Remoting;
using Sage.Diagnostics;
using Sage.ServiceHost;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// Summary description for WorkstationModeLocalMessageBoardProxyPolicy.
	/// </summary>
	internal class WorkstationModeLocalMessageBoardProxyPolicy : MessageBoardProxyPolicyBase
	{
		#region IMessageBoardProxyPolicy implementation

		/// <summary>
		/// Tell the WorkstationModeLocalMessageBoardProxy what channel to use.
		/// </summary>
		/// <returns>WorkstationModeLocalMessageBoard object to use for all distributions that the WorkstationModeLocalMessageBoardProxy does as a message channel.</returns>
		public override IMessageChannel CreateMessageChannel()
		{
			VerboseTrace.WriteLine( this, "Invoked");

			// The in-process board must implement IMonitorTerminalServices and
			// IBrodcastToLocalTerminalServicesMessageBoards, because the proxy casts to both.
			return new WorkstationModeLocalMessageBoard();
		}

		#endregion
	}
}
