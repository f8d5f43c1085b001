using System;
using Sage.ServiceHost;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// Summary description for MessageBoardProxyPolicyBase.  This is a common base class for *MessageBoardProxyPolicy.
	/// They implement the LinkedSourceCodeFiles that differ among the specific IMessageBoard proxies.
	/// </summary>
	internal abstract class MessageBoardProxyPolicyBase : IMessageBoardProxyPolicy
	{
		/// <summary>
		/// Protected constructor.
		/// </summary>
		protected MessageBoardProxyPolicyBase()
		{
		}


		#region IMessageBoardProxyPolicy Members

		/// <summary>
		/// Assigns the *MessageBoardProxy that the policy is operating for.
		/// </summary>
		public virtual IServiceHostController Controller
		{
			set
			{
				// Set by MessageBoardProxyBase during IServicePlugin.Initialize, before any
				// channel is created. Derived policies read _controller in CreateMessageChannel.
				_controller = value;
			}
		}

		/// <summary>
		/// Tell the *MessageBoardProxy what channel to use per this policy.
		/// </summary>
		/// <returns>IMessageChannel object to use for all distributions that the *MessageBoardProxy does as a message channel.</returns>
		public abstract IMessageChannel CreateMessageChannel();

		/// <summary>
		/// A new SendMessage request is about to get made.
		/// </summary>
		/// <param name="messageCookie">A cookie that uniquely identifies this request for debugging purposes.</param>
		/// <param name="messageTypeDescriptorAsXml">The message parameter to the original request.  Could be altered by the policy to
		/// indicate a different message should be sent.</param>
		/// <param name="argument">The argument parameter to the original request.</param>
		/// <returns>True to delegate the SendMessage request to the *MessageBoardProxy channel, false to prevent it from being able to do so.</returns>
		public virtual bool BeforeSendMessage( long messageCookie, ref String messageTypeDescriptorAsXml, Object argument )
		{
			// Default lets every send through with the message unchanged. For one request, Before
			// and After receive the same cookie. After is called only when Before returned true.
			return true;
		}

		/// <summary>
		/// A SendMessage request has been completed.
		/// </summary>
		/// <param name="messageCookie">A cookie that uniquely identifies this request for debugging purposes.</param>
		/// <param name="response">A string that identifies the response to the request.  Could be altered by the policy
		/// if the message and/or the argument were altered in the BeforeSendMessage call.</param>
		public virtual String AfterSendMessage( long messageCookie, String response )
		{
			// Default passes back the channel's response, or the ErrorResponse XML built after a
			// NullReferenceException, unchanged.
			return response;
		}

		/// <summary>
		/// A new PostMessage request is about to get made.
		/// </summary>
		/// <param name="messageCookie">A cookie that uniquely identifies this request for debugging purposes.</param>
		/// <param name="messageTypeDescriptorAsXml">The message parameter to the original request.  Could be altered by the policy to
		/// indicate a different message should be sent.</param>
		/// <param name="argument">The argument parameter to the original request.</param>
		/// <param name="messageResponseSink">The callback object that is going to received the response.  This should be wrapped with a
		/// *PostMessageReturnProxy object which should override the MessageResponse setter with a new setter that performs extra housecleaning
		/// before doing the actual callback.</param>
		/// <returns>True to delegate the PostMessage request to the *MessageBoardProxy channel, false to prevent it from being able to do so.</returns>
		public virtual bool BeforePostMessage( long messageCookie, ref String messageTypeDescriptorAsXml, Object argument, 
											  IPostMessageReturn messageResponseSink )
		{
			// Default lets every post through unchanged and leaves the sink alone. When this
			// returns false, neither the channel post nor AfterPostMessage runs.
			return true;
		}

		/// <summary>
		/// A PostMessage request has been completed.
		/// </summary>
		/// <param name="messageCookie">A cookie that uniquely identifies this request for debugging purposes.</param>
		public virtual void AfterPostMessage( long messageCookie )
		{
		}

		#endregion

		#region data
		/// <summary>
		/// The *MessageBoardProxy that the policy is operating behalf of.
		/// </summary>
		protected IServiceHostController _controller;

		#endregion
	}
}
