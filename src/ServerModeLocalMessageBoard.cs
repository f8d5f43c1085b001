using System;

using Sage.Diagnostics;
using Sage.ServiceHost;
using Sage.Messaging;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// ServerModeLocalMessageBoard is an IMessageBoard that other processes can refer to when wishing to access 
	/// ServerMode.  It wraps a IMessageBoard object which is constructed from a catalog stored in the application path.
	/// </summary>
	internal class ServerModeLocalMessageBoard : LocalMessageBoardBase, IMessageChannel
	{
		#region construction

		/// <summary>
		/// Loads from the server-mode catalog folder, falling back to the default catalog when that
		/// folder is missing.
		/// </summary>
		public ServerModeLocalMessageBoard()
			: base( Config.ServerModeRoutingCatalogFolder )
		{
		}
		#endregion

		#region IMessageChannel implementation

		String IMessageChannel.SendMessage( String messageTypeDescriptorAsXml, Object argument )
		{
			String returnXml = String.Empty;
			MessageTypeDescriptorReader reader = new MessageTypeDescriptorReader( messageTypeDescriptorAsXml );

			// Reading InternalMessageBoard for this trace is what builds the board on the first
			// message.
			InfoTrace.WriteLine( this, "Received '{0}' for message board '{1}'", reader.MessageId, (this.InternalMessageBoard as IMessageBoardIdentifier).Id );

			// Wrapper messages are unwrapped recursively. The inner ExtendedXml is dispatched
			// again through this same method, so a return address message may hold a terminal
			// services session message, which in turn holds the payload.
			if( IsReturnAddressMessage( reader ) )
			{
				// this if for sending back acknowledgements to the array of target hostnames in the return address message
				String remoteMachineName = reader[SharedConstants.OriginatorMachineNameParamName];
				// Wraps the caller's argument together with the originator machine name. The inner
				// session branch relies on receiving this type.
				IServiceHostContextMessageArgument newMessageArg = new ServiceHostContextMessageArgument( remoteMachineName, argument );

				// call back on the payload and not on the return address message
				returnXml = (this as IMessageChannel).SendMessage( reader.ExtendedXml, newMessageArg );
			}
			else if( IsTerminalServicesSessionMessage( reader ) )
			{
				// this is for sending back acknowledgements to the local terminal services session user names and session ids passed in the
				// network broadcast request message.

				String userName = reader[SharedConstants.OriginatorTerminalServicesSessionUserNameParamName];
				String sessionId = reader[SharedConstants.OriginatorTerminalServicesSessionIdParamName];

				// This branch expects the argument to already be a
				// ServiceHostContextMessageArgument. The session fields are set on that same
				// object, not on a copy.
				ServiceHostContextMessageArgument newMessageArg = argument as ServiceHostContextMessageArgument;
				newMessageArg.OriginatorTerminalServicesSessionUserName = userName;
				newMessageArg.OriginatorTerminalServicesSessionId = sessionId;

				// call back on the payload and not on the return address message
				returnXml = (this as IMessageChannel).SendMessage( reader.ExtendedXml, newMessageArg );
			}
			else
			{
				// Only a message carrying neither wrapper ID reaches the catalog board.
				returnXml = InternalMessageBoard.SendMessage( messageTypeDescriptorAsXml, argument );
			}


			return returnXml;
		}


		void IMessageChannel.PostMessage( String messageTypeDescriptorAsXml, Object argument, IPostMessageReturn messageResponseSink )
		{
			MessageTypeDescriptorReader reader = new MessageTypeDescriptorReader( messageTypeDescriptorAsXml );

			InfoTrace.WriteLine( this, "Received '{0}' for message board '{1}'", reader.MessageId, (this.InternalMessageBoard as IMessageBoardIdentifier).Id );

			if( IsReturnAddressMessage( reader ) )
			{
				// this if for sending back acknowledgements to the array of target hostnames in the return address message
				String remoteMachineName = reader[SharedConstants.OriginatorMachineNameParamName];
				ServiceHostContextMessageArgument newMessageArg = new ServiceHostContextMessageArgument( remoteMachineName, argument );

				// call back on the payload and not on the return address message
				(this as IMessageChannel).PostMessage( reader.ExtendedXml, newMessageArg, messageResponseSink );
			}
			else if( IsTerminalServicesSessionMessage( reader ) )
			{
				// this is for sending back acknowledgements to the local terminal services session user names and session ids passed in the
				// network broadcast request message.

				String userName = reader[SharedConstants.OriginatorTerminalServicesSessionUserNameParamName];
				String sessionId = reader[SharedConstants.OriginatorTerminalServicesSessionIdParamName];

				ServiceHostContextMessageArgument newMessageArg = argument as ServiceHostContextMessageArgument;
				newMessageArg.OriginatorTerminalServicesSessionUserName = userName;
				newMessageArg.OriginatorTerminalServicesSessionId = sessionId;

				// call back on the payload and not on the return address message
				(this as IMessageChannel).PostMessage( reader.ExtendedXml, newMessageArg, messageResponseSink );
			}
			else
			{
				// The sink reaches the catalog board unchanged, so the caller's callback receives
				// the board's response.
				InternalMessageBoard.PostMessage( messageTypeDescriptorAsXml, argument, messageResponseSink );
			}
		}
		#endregion

		#region implementation

		/// <summary>
		/// Exact, case-sensitive comparison against the shared message ID.
		/// </summary>
		private static bool IsReturnAddressMessage( MessageTypeDescriptorReader reader )
		{
			return( reader.MessageId == SharedConstants.ReturnAddressMessageId );
		}

		protected static bool IsTerminalServicesSessionMessage( MessageTypeDescriptorReader reader )
		{
			return( reader.MessageId == SharedConstants.TerminalServicesSessionMessageId );
		}

		#endregion
	}
}
