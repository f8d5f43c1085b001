using System;
using System.Collections;
using System.Globalization;
using System.Runtime.Remoting;
using Sage.Diagnostics;
using Sage.ServiceHost;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// Summary description for WorkstationModeNetworkBroadcastMessageBoardProxyPolicy.
	/// </summary>
	internal class WorkstationModeNetworkBroadcastMessageBoardProxyPolicy : MessageBoardProxyPolicyBase
	{
		#region IMessageBoardProxyPolicy implementation

		/// <summary>
		/// Possibly modify the SendMessage request.
		/// </summary>
		/// <param name="messageCookie">A new cookie provided by WorkstationModeNetworkBroadcastMessageBoardProxy to correlate the response.</param>
		/// <param name="messageTypeDescriptorAsXml">Xml string of the MessageTypeDescriptor for the original broadcast message.</param>
		/// <param name="argument">Argument given by caller.</param>
		/// <returns>True to allow the SendMessage request to proceed, false to abort it.</returns>
		public override bool BeforeSendMessage( long messageCookie, ref String messageTypeDescriptorAsXml, Object argument )
		{
			// Resolves a proxy to the local workstation-mode board on every send.
			// Activator.GetObject does not contact the endpoint until the first method call.
			IBrodcastToLocalTerminalServicesMessageBoards localMessageBoard = Activator.GetObject( typeof(IBrodcastToLocalTerminalServicesMessageBoards),
				SharedConstants.WorkstationModeLocalMessageBoardUri.ToString() ) as IBrodcastToLocalTerminalServicesMessageBoards;

			String userNamePerSessionId = String.Empty;
			String sessionId = String.Empty;
			// Strips the outer wrappers. The originator user name and session ID come back through
			// the ref parameters.
			String payloadDescriptorAsXml = ExtractPayloadFromFromNetworkBroadcastRequestMessage( messageTypeDescriptorAsXml, ref userNamePerSessionId, ref sessionId );

			// Perform the same operation on the existing workstation mode local message board, which will delegate to the server mode local message board
			// service for the remote terminal services sessions.  The key thing it does is send the active consoles the NETWORK_BROADCAST_RESULTS message,
			// but we are going to perform the LS1 payload broadcast ourselves.
			String messageResponse = localMessageBoard.SendLocalBroadcastMessage( userNamePerSessionId, sessionId, payloadDescriptorAsXml, argument );
			// Parsed now so that the direct payload results can be merged in before caching.
			MessageResponseCollection consoleAndLocalDistributionResults = new MessageResponseCollection( messageResponse );

			// Perform the LS1 payload broadcast on both the connected ServerModeLocalMessageBoardProxy/ServerModeLocalMessageBoard as well as the local message board.
			if( userNamePerSessionId != null && userNamePerSessionId.Length > 0 && sessionId != null && sessionId.Length > 0 )
			{
				// Runs only when both the originator user name and the session ID are non-empty.
				// The payload is then also sent through the local board's own IMessageChannel.
				IMessageChannel localBroadcastMessageChannel = localMessageBoard as IMessageChannel;
				messageResponse = localBroadcastMessageChannel.SendMessage( payloadDescriptorAsXml, argument );
				// A plain response is added under "LocalMessageBoard", so the cached value is a
				// single collection in either case.
				if( MessageResponse.IsMessageResponseCollection( messageResponse ) )
				{
					(consoleAndLocalDistributionResults as IMessageResponses2).Merge( new MessageResponseCollection( messageResponse ) );
				}
				else
				{
					consoleAndLocalDistributionResults.Add( MessageResponse.Create( "LocalMessageBoard", messageResponse ) );
				}
			}

			// The table is shared by concurrent sends. Entries are keyed by the invariant-culture
			// cookie string, for example cookie 42 becomes "42", and AfterSendMessage removes
			// them.
			lock( _sendMessageResponses.SyncRoot )
			{
				_sendMessageResponses[messageCookie.ToString( CultureInfo.InvariantCulture )] = consoleAndLocalDistributionResults.Xml;
			}

			// Always true, and the ref message is not reassigned, so the original request still
			// goes to the server channel.
			return true;
		}

		/// <summary>
		/// Possibly further modify the SendMessage request.
		/// </summary>
		/// <param name="messageCookie">The cookie associated with the request that BeforeSendMessage gave us.</param>
		/// <param name="response">The remote response to transmit back to our caller via the chain.</param>
		/// <returns>Response to provide to the caller of the request.  Used to convey the NETWORK_BROADCAST_RESULTS provided by LocalMessageBoard.</returns>
		public override String AfterSendMessage( long messageCookie, String response )
		{
			// This may be the ErrorResponse XML produced by MessageBoardProxyBase after a
			// NullReferenceException. It is parsed the same way.
			MessageResponseCollection localConsoleResultsAndLocalBroadcastResults = new MessageResponseCollection( response );

			lock( _sendMessageResponses.SyncRoot )
			{
				// When nothing is cached for the cookie, only the server response is returned.
				if( _sendMessageResponses.ContainsKey( messageCookie.ToString( CultureInfo.InvariantCulture ) ) )
				{
					// The hashtable reveals all of the local consoles for which we should have received an acknowledgment,
					// Add that additional structure onto the collection of responses that we got from LocalMessageBoard.

					String consoleAndLocalBroadcastResultsAsXml = _sendMessageResponses[messageCookie.ToString( CultureInfo.InvariantCulture )] as String;
					if( MessageResponse.IsMessageResponseCollection( consoleAndLocalBroadcastResultsAsXml ) )
					{
						(localConsoleResultsAndLocalBroadcastResults as IMessageResponses2).Merge( new MessageResponseCollection( consoleAndLocalBroadcastResultsAsXml ) );
					}
					else
					{
						// A plain cached value is added under "LocalTerminalServicesSessions"
						// rather than merged.
						localConsoleResultsAndLocalBroadcastResults.Add( MessageResponse.Create( "LocalTerminalServicesSessions", consoleAndLocalBroadcastResultsAsXml ) );
					}

					// Removed here so the table only holds sends whose After hook has not yet run.
					_sendMessageResponses.Remove( messageCookie.ToString( CultureInfo.InvariantCulture ) );
				}
			}

			// Return the new structure we just created that has the stuff that was cached as well as the stuff that just came in on an expanded, consolidated structure.
			return localConsoleResultsAndLocalBroadcastResults.Xml;
		}


		/// <summary>
		/// Possibly modify the PostMessage request.
		/// </summary>
		/// <param name="messageCookie">A new cookie provided by WorkstationModeNetworkBroadcastMessageBoardProxy to correlate the response; not used by this *Policy.</param>
		/// <param name="messageTypeDescriptorAsXml">Xml string of the MessageTypeDescriptor for the original broadcast message.</param>
		/// <param name="argument">Argument given by caller.</param>
		/// <param name="messageResponseSink">The callback object.</param>
		/// <returns>True to allow the PostMessage request to proceed, false to abort it.</returns>
		public override bool BeforePostMessage( long messageCookie, ref String messageTypeDescriptorAsXml, object argument,
											   IPostMessageReturn messageResponseSink )
		{
			// Resolved per post, exactly as in BeforeSendMessage.
			IBrodcastToLocalTerminalServicesMessageBoards localMessageBoard = Activator.GetObject( typeof(IBrodcastToLocalTerminalServicesMessageBoards),
				SharedConstants.WorkstationModeLocalMessageBoardUri.ToString() ) as IBrodcastToLocalTerminalServicesMessageBoards;

			String userName = String.Empty;
			String sessionId = String.Empty;
			String payloadDescriptorAsXml = ExtractPayloadFromFromNetworkBroadcastRequestMessage( messageTypeDescriptorAsXml, ref userName, ref sessionId );

			// Perform the same operation on the existing workstation mode local message board, which will delegate to the server mode local message board
			// service for the remote terminal services sessions.  The key thing it does is send the active consoles the NETWORK_BROADCAST_RESULTS message.
			localMessageBoard.PostLocalBroadcastMessage( userName, sessionId, payloadDescriptorAsXml, argument, messageResponseSink );

			// Same condition as for sends: both the user name and the session ID must be
			// non-empty.
			if( userName != null && userName.Length > 0 && sessionId != null && sessionId.Length > 0 )
			{
				IMessageChannel localBroadcastMessageChannel = localMessageBoard as IMessageChannel;
				// The same sink is handed to both local calls and then to the server channel post.
				localBroadcastMessageChannel.PostMessage( payloadDescriptorAsXml, argument, messageResponseSink );
			}

			// Nothing is cached for posts, because responses go through the sink. AfterPostMessage
			// therefore keeps the base behaviour.
			return true;
		}



		/// <summary>
		/// Tell the WorkstationModeNetworkBroadcastMessageBoardProxy what channel to use.
		/// </summary>
		/// <returns>Remoting proxy for ServerModeLocalMessageBoard object to use for all distributions that the
		/// WorkstationModeNetworkBroadcastMessageBoardProxy does as a message channel.</returns>
		public override IMessageChannel CreateMessageChannel()
		{
			// Connects to the server-mode network broadcast board on the configured server.
			// RemotingServices.Connect only builds a proxy, so an unreachable server first shows
			// up on a call.
			VerboseTrace.WriteLine( this, "Invoked" );

			// Launch a remoting channel to the server
			return RemotingServices.Connect( typeof(IMessageChannel), Config.ServerModeNetworkBroadcastMessageBoardUri( _controller.Configuration.ServerName ).ToString() ) as IMessageChannel;
		}
		#endregion


		#region implementation

		/// <summary>
		/// Extracts the LS1 message from the NetworkBroadcastRequest message.
		/// </summary>
		internal static String ExtractPayloadFromFromNetworkBroadcastRequestMessage( String messageTypeDescriptorAsXml, ref String userName, ref String sessionId )
		{
			// The outer message's ExtendedXml is the second level. If the second level is the
			// network broadcast request, the payload is its ExtendedXml. Otherwise the payload is
			// the ExtendedXml of the next level down. The user name and session ID are always read
			// from the second level.
			MessageTypeDescriptorReader mtdReader = new MessageTypeDescriptorReader( messageTypeDescriptorAsXml );
			MessageTypeDescriptorReader networkBroadcastRequestReader = new MessageTypeDescriptorReader( mtdReader.ExtendedXml );
			MessageTypeDescriptorReader payloadReader = null;

			if( networkBroadcastRequestReader.MessageId == SharedConstants.NetworkBroadcastRequestMessageId )
			{
				payloadReader = networkBroadcastRequestReader;
			}
			else
			{
				payloadReader = new MessageTypeDescriptorReader( networkBroadcastRequestReader.ExtendedXml );
			}

			userName = networkBroadcastRequestReader[SharedConstants.OriginatorTerminalServicesSessionUserNameParamName];
			sessionId = networkBroadcastRequestReader[SharedConstants.OriginatorTerminalServicesSessionIdParamName];

			return payloadReader.ExtendedXml;
		}

		#endregion
		#region data

		/// <summary>
		/// Maps a cookie string to the cached console and local result XML for one send in
		/// progress.
		/// </summary>
		private Hashtable _sendMessageResponses = new Hashtable();

		#endregion
	}
}
