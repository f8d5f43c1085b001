/*
 * Holds the shared message IDs, parameter names and operation-type values for service host
 * messages, plus the workstation mode LocalMessageBoard URI. ServerModeLocalMessageBoard compares
 * a reader's MessageId against the return-address and terminal-services-session IDs with exact
 * string equality, and reads originator values by these parameter names. The network broadcast
 * policy matches the broadcast-request ID the same way. Because these are const fields, their
 * values are copied into calling code at compile time, so changing one means rebuilding everything
 * that uses it.
 */
using System;
using Sage.ServiceHost;

namespace Sage.Messaging
{
	/// <summary>
	/// Summary description for SharedConstants.
	/// </summary>
	internal static class SharedConstants
	{
		/// <summary>
		/// __ServiceHost.MessageId.TARGET_CACHE
		/// </summary>
		public const String TargetCacheMessageId =                         "__ServiceHost.MessageId.TARGET_CACHE";
		/// <summary>
		/// __ServiceHost.MessageId.TERMINAL_SERVICES_SESSION
		/// </summary>
		public const String TerminalServicesSessionMessageId =             "__ServiceHost.MessageId.TERMINAL_SERVICES_SESSION";
		/// <summary>
		/// __ServiceHost.MessageId.NETWORK_BROADCAST_REQUEST
		/// </summary>
		public const String NetworkBroadcastRequestMessageId =             "__ServiceHost.MessageId.NETWORK_BROADCAST_REQUEST";
		/// <summary>
		/// __ServiceHost.MessageId.RETURN_ADDRESS
		/// </summary>
		public const String ReturnAddressMessageId =                       "__ServiceHost.MessageId.RETURN_ADDRESS";

		/// <summary>
		/// __ServiceHost.ParamName.OperationType
		/// </summary>
		public const String TargetCacheOperationTypeParamName =            "__ServiceHost.ParamName.OperationType";
		/// <summary>
		/// __ServiceHost.ParamName.TargetMsgId
		/// </summary>
		public const String TargetMsgIdParamName =                         "__ServiceHost.ParamName.TargetMsgId";
		/// <summary>
		/// __ServiceHost.ParamName.TargetId
		/// </summary>
		public const String TargetIdParamName =                            "__ServiceHost.ParamName.TargetId";
		/// <summary>
		/// __ServiceHost.ParamName.Url
		/// </summary>
		public const String UrlParamName =                                 "__ServiceHost.ParamName.Url";
		/// <summary>
		/// __ServiceHost.ParamName.QualifiedTypeName
		/// </summary>
		public const String QualifiedTypeNameParamName =                   "__ServiceHost.ParamName.QualifiedTypeName";
		/// <summary>
		/// __ServiceHost.ParamName.OriginatorTerminalServicesSessionUserName
		/// </summary>
		public const String OriginatorTerminalServicesSessionUserNameParamName = "__ServiceHost.ParamName.OriginatorTerminalServicesSessionUserName";
		/// <summary>
		/// __ServiceHost.ParamName.OriginatorTerminalServicesSessionId
		/// </summary>
		public const String OriginatorTerminalServicesSessionIdParamName   = "__ServiceHost.ParamName.OriginatorTerminalServicesSessionId";
		/// <summary>
		/// __ServiceHost.ParamName.OriginatorMachineName
		/// </summary>
		public const String OriginatorMachineNameParamName =               "__ServiceHost.ParamName.OriginatorMachineName";

		/// <summary>
		/// __ServiceHost.ParamValue.OperationType.RemoveRunningTarget
		/// </summary>
		public const String RemoveTargetCacheOperationTypeParamValue =     "__ServiceHost.ParamValue.OperationType.RemoveRunningTarget";
		/// <summary>
		/// __ServiceHost.ParamValue.OperationType.AddRunningTarget
		/// </summary>
		public const String AddTargetCacheOperationTypeParamValue =        "__ServiceHost.ParamValue.OperationType.AddRunningTarget";
		
		/// <summary>
		/// Existing Messaging LocalMessageBoard
		/// </summary>
		public static Uri WorkstationModeLocalMessageBoardUri
		{
			// A new Uri is built on each read, so no instance is cached or shared between callers.
			get
			{
				// Only the object name is passed, with no host, unlike
				// Config.WorkstationModeLocalMessageBoardUri, which also takes a name.
				// WorkstationModeNetworkBroadcastMessageBoardProxyPolicy converts this value to a
				// string for Activator.GetObject.
				return Sage.ServiceHost.Config.FormatWorkstationModeServiceUri("LocalMessageBoard.rem");
			}
		}
	}	
}
