using System;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// PostMessageReturnProxy wraps the IPostMessageReturn interface which is used to call back the caller of PostMessage with
	/// a response.
	/// </summary>
	sealed internal class PostMessageReturnProxy : MarshalByRefObject, IPostMessageReturn
	{
		#region initialization

		/// <summary>
		/// Holds the caller's real sink and the proxy that registered this wrapper, so the wrapper
		/// can remove itself once the response arrives.
		/// </summary>
		public PostMessageReturnProxy( IPostMessageReturn realPostMessageReturn, MessageBoardProxyBase messageBoardProxyBase )
		{
			_realPostMessageReturn = realPostMessageReturn;
			_messageBoardProxyBase = messageBoardProxyBase;
		}

		/// <summary>
		/// Makes the remoting object a singleton
		/// </summary>
		public override object InitializeLifetimeService()
		{
			// a null lease means live forever
			return null;
		}
		#endregion

		#region IPostMessageReturn implementation

		/// <summary>
		/// Return a value for the PostMessage, letting our *MessageBoardProxy know that the message is complete.
		/// </summary>
		public string MessageResponse
		{
			set
			{
				// The finally unregisters this wrapper even when the real callback throws, so a
				// failed delivery still leaves the proxy's list.
				try
				{
					_realPostMessageReturn.MessageResponse = value;
				}
				finally
				{
					_messageBoardProxyBase.UnregisterPostMessageReturnProxy( this );
				}
			}
		}

		#endregion

		#region data

		private IPostMessageReturn _realPostMessageReturn = null;
		/// <summary>
		/// The *MessageBoardProxy to whom we need to tell that our job is done.
		/// </summary>
		private MessageBoardProxyBase _messageBoardProxyBase = null;
		#endregion
	}
}
