namespace Sage.Messaging.Service
{
    /// <summary>
    /// Interface for object that can establish their own messaging channels and
    /// apply policy to the inbound messages on those channels.
    /// </summary>
	/// <remarks>
	/// This inteface is used by the Messaging system to extend itself.  Other LS1 Services can
	/// be send target message just like those from the operating system.  When an LS1 Service plans
	/// on receiving and processing Messages from other LS1 services this interface is used to allow that
	/// system to directly interact with and use the Messaging system.
	/// 
	/// A good example of this is the integration of the Monitor Services with the Messaging Board.  This
	/// service has its own message boards and manages its own messages.
	/// </remarks>
    internal interface IMessageBoardProxyPolicy
    {
        /// <summary>
        /// Gets an object that is suitable for processing messages delivered to it
        /// via it's SendMessage method on behalf of this policy.
        /// </summary>
        /// <returns>An object that can have SendMessage called on it.</returns>
        IMessageChannel CreateMessageChannel();

		/// <summary>
		/// Called before a message is send, synchronously, to a target message board.
		/// </summary>
		/// <param name="messageCookie">A unique identification number identifing the message.</param>
		/// <param name="messageTypeDescriptorAsXml">An xml serialized MessageTypeDescriptor object that identifies which message board on the target should be used to process this message.</param>
		/// <param name="argument">The new message to send to the target.</param>
		/// <returns>Returns true if the message will be sent or false if the message will be rejected.</returns>
        bool BeforeSendMessage(long messageCookie, ref string messageTypeDescriptorAsXml, object argument);

		/// <summary>
		/// Called after a message is send, synchronously, to a target message board.
		/// </summary>
		/// <param name="messageCookie">A unique identification number identifing the message.  Will be the same value as on the call to BeforeSendMessage.</param>
		/// <param name="response">The response message from the target message board.</param>
		/// <returns>Returns the value for the final response of the target.  This may not be the same string as the response argument.</returns>
		string AfterSendMessage(long messageCookie, string response);

		/// <summary>
		/// Called before a message is posted, asynchronously, to a target message board.
		/// </summary>
		/// <param name="messageCookie">A unique identification number identifing the message.</param>
		/// <param name="messageTypeDescriptorAsXml">An xml serialized MessageTypeDescriptor object that identifies which message board on the target should be used to process this message.</param>
		/// <param name="argument">The new message to post to the target.</param>
		/// <param name="messageResponseSink">A callback object that will be called when the post message completes.</param>
		/// <returns>Returns true if the message will be posted or false if the message will be rejected.</returns>
        bool BeforePostMessage(long messageCookie, ref string messageTypeDescriptorAsXml, object argument, IPostMessageReturn messageResponseSink);

		/// <summary>
		/// Called after a message is posted, asynchronously, to a target message board.
		/// </summary>
		/// <param name="messageCookie">A unique identification number identifing the message.  Will be the same value as on the call to BeforePostMessage.</param>
		void AfterPostMessage(long messageCookie);

		/// <summary>
		/// Sets the hosting controller.
		/// </summary>
		Sage.ServiceHost.IServiceHostController Controller { set; }
	}
}
