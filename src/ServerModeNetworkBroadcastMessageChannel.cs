using System;
using System.Runtime.Remoting;

using Sage.Diagnostics;
using Sage.ServiceHost;
using Sage.Messaging;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// ServerModeNetworkBroadcastMessageChannel is the server's part of a network broadcast.  It takes the NETWORK_BROADCAST_REQUEST
	/// message that a workstation's WorkstationModeNetworkBroadcastMessageBoardProxy sends on, and hands its payload to the
	/// ServerModeLocalMessageBoard, with the originator's machine, Terminal Services user name and session on the argument.
	/// </summary>
	internal class ServerModeNetworkBroadcastMessageChannel : IMessageChannel
	{
		#region construction

		public ServerModeNetworkBroadcastMessageChannel()
		{
		}

		/// <summary>
		/// Sets the hosting controller.
		/// </summary>
		public IServiceHostController Controller
		{
			set
			{
				_controller = value;
			}
		}
		#endregion

		#region IMessageChannel implementation

		String IMessageChannel.SendMessage( String messageTypeDescriptorAsXml, Object argument )
		{
			VerboseTrace.WriteLine( this, "Invoked" );

			ServiceHostContextMessageArgument newMessageArg = null;
			String payloadDescriptorAsXml = ExtractPayload( messageTypeDescriptorAsXml, argument, out newMessageArg );

			return ServerModeLocalMessageBoard.SendMessage( payloadDescriptorAsXml, newMessageArg );
		}

		void IMessageChannel.PostMessage( String messageTypeDescriptorAsXml, Object argument, IPostMessageReturn messageResponseSink )
		{
			VerboseTrace.WriteLine( this, "Invoked" );

			ServiceHostContextMessageArgument newMessageArg = null;
			String payloadDescriptorAsXml = ExtractPayload( messageTypeDescriptorAsXml, argument, out newMessageArg );

			ServerModeLocalMessageBoard.PostMessage( payloadDescriptorAsXml, newMessageArg, messageResponseSink );
		}
		#endregion

		#region implementation

		/// <summary>
		/// Remoting proxy for the ServerModeLocalMessageBoard of this server.
		/// </summary>
		private IMessageChannel ServerModeLocalMessageBoard
		{
			get
			{
				return RemotingServices.Connect( typeof(IMessageChannel), Config.ServerModeLocalMessageBoardUri( _controller.Configuration.ServerName ).ToString() ) as IMessageChannel;
			}
		}

		/// <summary>
		/// Extracts the payload from the network broadcast request, and wraps the argument in the originator's context.
		/// </summary>
		private static String ExtractPayload( String messageTypeDescriptorAsXml, Object argument, out ServiceHostContextMessageArgument newMessageArg )
		{
			String userName = String.Empty;
			String sessionId = String.Empty;
			String payloadDescriptorAsXml = WorkstationModeNetworkBroadcastMessageBoardProxyPolicy.ExtractPayloadFromFromNetworkBroadcastRequestMessage( messageTypeDescriptorAsXml, ref userName, ref sessionId );

			// the return address, where the workstation gave one, names the originator machine
			MessageTypeDescriptorReader reader = new MessageTypeDescriptorReader( messageTypeDescriptorAsXml );
			String remoteMachineName = ( reader.MessageId == SharedConstants.ReturnAddressMessageId ) ? reader[SharedConstants.OriginatorMachineNameParamName] : null;

			newMessageArg = new ServiceHostContextMessageArgument( remoteMachineName, argument );
			newMessageArg.OriginatorTerminalServicesSessionUserName = userName;
			newMessageArg.OriginatorTerminalServicesSessionId = sessionId;

			return payloadDescriptorAsXml;
		}

		#endregion

		#region data

		/// <summary>
		/// IServiceHostController controlling the platform
		/// </summary>
		private IServiceHostController _controller;

		#endregion
	}
}
