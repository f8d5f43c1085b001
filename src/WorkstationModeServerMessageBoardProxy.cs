/*
 * Forwards messages over remoting to the configured server's ServerModeLocalMessageBoard endpoint
 * and records each call's outcome.
 */
using Sage.ServiceHost;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// Summary description for WorkstationModeServerMessageBoardProxy.
	/// </summary>
	internal class WorkstationModeServerMessageBoardProxy : MessageBoardProxyBase
	{
		#region implementation
		/// <summary>
		/// Passing true records success, or a NullReferenceException as a failed host connection,
		/// on the controller.
		/// </summary>
		public WorkstationModeServerMessageBoardProxy()
			: base( new WorkstationModeServerMessageBoardProxyPolicy(), true )
		{
		}
		#endregion
	}
}
