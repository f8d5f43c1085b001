namespace Sage.Messaging.Service
{
	/// <summary>
	/// This is the low level interface that will do the actual invocation of the local terminal services processes
	/// which are the Service Managers and the Internet Information Server (IIS) which is the host for many of the
	/// Sage 300ERP web methods.
	/// </summary>
    internal interface IBrodcastToLocalTerminalServicesMessageBoards
    {
		/// <summary>
		/// Sends a message to all of the communication endpoints in the current Terminal session. 
		/// </summary>
		/// <param name="userName">The name of the user sending the message.  Used by the target to determine if it accepts the message for processing.</param>
		/// <param name="sessionId">The Terminal System session the sender of the message is running in.</param>
		/// <param name="messageTypeDescriptorAsXml">An xml serialized MessageTypeDescriptor object that identifies which message board on the target should be used to process this message.</param>
		/// <param name="argument">The new message to send to the target.</param>
		/// <returns>Returns a string that is the response from the target or null if the message was rejected.</returns>
		string SendLocalBroadcastMessage(string userName, string sessionId, string messageTypeDescriptorAsXml, object argument);

		/// <summary>
		/// Posts a new message to the current Terminal Session, asynchronously.
		/// </summary>
		/// <param name="userName">The name of the user sending the message.  Used by the target to determine if it accepts the message for processing.</param>
		/// <param name="sessionId">The Terminal System session the sender of the message is running in.</param>
		/// <param name="messageTypeDescriptorAsXml">An xml serialized MessageTypeDescriptor object that identifies which message board on the target should be used to process this message.</param>
		/// <param name="argument">The new message to post to the target.</param>
		/// <param name="messageResponseSink">A callback object that will be called when the post message completes.</param>
		void PostLocalBroadcastMessage( string userName, string sessionId, string messageTypeDescriptorAsXml, object argument, IPostMessageReturn messageResponseSink );
    }
}
