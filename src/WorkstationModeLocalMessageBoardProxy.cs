/*
 * Forwards IMessageChannel calls through MessageBoardProxyBase to a
 * WorkstationModeLocalMessageBoard that is created on first use. It starts and stops that board's
 * terminal services monitoring in the plugin's Start and Stop, and passes local terminal services
 * broadcasts straight to it.
 */
using System;
using Sage.ServiceHost;
using Sage.Messaging;
using Sage.Diagnostics;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// Summary description for WorkstationModeLocalMessageBoardProxy.
	/// </summary>
	internal class WorkstationModeLocalMessageBoardProxy : MessageBoardProxyBase, IBrodcastToLocalTerminalServicesMessageBoards
	{
		#region implementation
		/// <summary>
		/// Passing false leaves ResultOfLastServerRequest untouched and PostMessage callbacks
		/// unwrapped.
		/// </summary>
		public WorkstationModeLocalMessageBoardProxy()
			: base( new WorkstationModeLocalMessageBoardProxyPolicy(), false )
		{
		}

		/// <summary>
		/// Kick off the final phase of startup.
		/// </summary>

		protected override void DoStart()
		{
			(this.InternalMessageChannel as IMonitorTerminalServices).StartMonitoring();
		}


		/// <summary>
		/// Tell the LocalMessageBoard to stop monitoring TerminalServices sessions
		/// </summary>
		protected override void DoStop()
		{
			(InternalMessageChannel as IMonitorTerminalServices).StopMonitoring();
		}
		#endregion

		#region IBrodcastToLocalTerminalServicesMessageBoards implementation

		/// <summary>
		/// Unlike IMessageChannel calls, these broadcast calls skip the policy's Before/After hooks
		/// and take no message cookie.
		/// </summary>
		String IBrodcastToLocalTerminalServicesMessageBoards.SendLocalBroadcastMessage( String userName, String sessionId, String messageTypeDescriptorAsXml, Object argument )
		{
			// Reading InternalMessageChannel creates the channel on first use, and its response is
			// returned unchanged.
			return (this.InternalMessageChannel as IBrodcastToLocalTerminalServicesMessageBoards).SendLocalBroadcastMessage( userName, sessionId, messageTypeDescriptorAsXml, argument );
		}

		/// <summary>
		/// The response goes to messageResponseSink directly, without a PostMessageReturnProxy
		/// wrapper.
		/// </summary>
		void IBrodcastToLocalTerminalServicesMessageBoards.PostLocalBroadcastMessage( String userName, String sessionId, String messageTypeDescriptorAsXml, Object argument, IPostMessageReturn messageResponseSink )
		{
			(this.InternalMessageChannel as IBrodcastToLocalTerminalServicesMessageBoards).PostLocalBroadcastMessage( userName, sessionId, messageTypeDescriptorAsXml, argument, messageResponseSink );
		}
		#endregion
	}
}
