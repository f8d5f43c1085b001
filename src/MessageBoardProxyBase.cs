using System;
using System.Collections.Generic;
using Sage.ServiceHost;
using Sage.Diagnostics;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// MessageBoardProxyBase is a base for multiple different message board proxies that act as a wrapper for the 
	/// existing LocalMessageBoard and NetworkBroadcastMessageBoard.  While we would like to do this using composition, 
	/// implementing it using inheritance is the easiest solution given that the existing system.  Composition is 
	/// used for the general composition/connection of the new message boards, using delegation for the particular pieces
	/// of that that are unique for the IMessageBoard and any of the other interface(s) that a child message board
	/// class will want to publish.
	///
	/// The fact that MessageBoardProxyBase is a wrapper gets a little weird because the wrapping gets done after connecting
	/// to the remoting endpoint.  This means that while something like a regular MessageBoardProxy might choose to connect to
	/// a remoting endpoint, we setup the connection first and then wrap the proxy that has been retrieved.  
	///
	/// To implement the different variations on MessageBoardProxyBase, we define the class MessageBoardProxyBase which has 
	/// all of the basic intelligence, then we create a new MessageBoardProxyPolicy class for each variation of MessageBoardProxyBase that will contain the logic which is
	/// actually different.
	/// </summary>
	internal class MessageBoardProxyBase : MarshalByRefObject, IServicePlugin, IMessageChannel
	{

		#region construction

		/// <summary>
		/// Constructor.
		/// </summary>
		public MessageBoardProxyBase( IMessageBoardProxyPolicy policy, bool isWorkstationModeServerProxy )
		{
			// The policy supplies the channel and the before/after hooks. The flag decides whether
			// calls update the controller's ResultOfLastServerRequest and whether post callbacks
			// are wrapped and tracked.
			_policy = policy;
			_isWorkstationModeServerProxy = isWorkstationModeServerProxy;
		}

		/// <summary>
		/// Makes the remoting object a singleton
		/// </summary>
		public override object InitializeLifetimeService()
		{
			// a null lease means live forever
			return null;
		}

		/// <summary>
		/// Called by a PostMessageReturnProxy once it is constructed to register interest in a callback.
		/// </summary>
		/// <param name="postMessageReturnProxy">IPostMessageResponse that wraps the client's real callback.  Must call back here before issuing the callback to
		/// indicate that it should be deregistered.</param>
		public void RegisterPostMessageReturnProxy( IPostMessageReturn postMessageReturnProxy )
		{
			// Locks the list itself, so registrations and removals from concurrent remoting calls
			// and callbacks do not interleave.
			lock( _postMessageReturnProxies )
			{
				// A duplicate is logged and not added, so each proxy is held at most once and a
				// single unregister removes it.
				if( _postMessageReturnProxies.Contains( postMessageReturnProxy ) == false )
				{
					_postMessageReturnProxies.Add( postMessageReturnProxy );
				}
				else
				{
					WarningTrace.WriteLine( this, "Unexpected situation:  a proxy IPostMessageReturn object is being added more than once to the MessageBoardProxy.");
				}
			}
		}

		/// <summary>
		/// Called by a PostMessageReturnProxy to indicate that it should be deregistered once the callback has been received
		/// </summary>
		/// <param name="postMessageReturnProxy">IPostMessageResponse that wraps the client's real callback.  Must call back here before issuing the callback to
		/// indicate that it should be deregistered.</param>
		public void UnregisterPostMessageReturnProxy( IPostMessageReturn postMessageReturnProxy )
		{
			lock( _postMessageReturnProxies )
			{
				// Removing a proxy that is not held is logged and ignored rather than thrown.
				if( _postMessageReturnProxies.Contains( postMessageReturnProxy ) == true )
				{
					_postMessageReturnProxies.Remove( postMessageReturnProxy );
				}
				else
				{
					WarningTrace.WriteLine( this, "Unexpected situation:  a proxy IPostMessageReturn object is being removed from a MessageBoardProxy which doesn't currently contain it." );
				}
			}
		}

		#endregion

		#region IServicePlugin implementation
		void IServicePlugin.Initialize( IServiceHostController serviceHostController, OperatingMode pluginOperatingMode )
		{
			// The policy gets the same controller. Policies that connect to a server read the
			// server name from it in CreateMessageChannel, so Initialize must run before the first
			// message.
			_controller = serviceHostController;
			_policy.Controller = _controller;
		}

		void IServicePlugin.Start()
		{
			DoStart();
		}

		/// <summary>
		/// Derived class may override to do further Start initialization.
		/// </summary>
		protected virtual void DoStart()
		{
		}

		void IServicePlugin.Stop()
		{
			DoStop();
		}

		/// <summary>
		/// Derived class may override to do Stop shutdown.
		/// </summary>
		protected virtual void DoStop()
		{
		}

		#endregion

		#region IMessageChannel implementation

		String IMessageChannel.SendMessage( string messageTypeDescriptorAsXml, object argument )
		{
			VerboseTrace.WriteLine( this, "Invoked" );

			String returnVal = String.Empty;
			// Interlocked gives each call a distinct cookie even under concurrent calls. The
			// policy uses it to match the Before and After hooks of the same request.
			long myMessageCookie = System.Threading.Interlocked.Increment( ref _messageCookie );

			// When the policy returns false, nothing is sent, AfterSendMessage is not called, and
			// the caller gets String.Empty.
			if( _policy.BeforeSendMessage( myMessageCookie, ref messageTypeDescriptorAsXml, argument ) == true )
			{
				VerboseTrace.WriteLine( this, "About to SendMessage" );

				try
				{
					returnVal = InternalMessageChannel.SendMessage( messageTypeDescriptorAsXml, argument );

					// Only workstation-mode server proxies report the request outcome to the
					// controller.
					if( this.IsWorkstationModeServerProxy == true )
					{
						_controller.ResultOfLastServerRequest = ServerRequestResult.Success;
					}
				}
				catch( NullReferenceException ex )
				{
					// Only NullReferenceException becomes an ErrorResponse. Any other exception
					// reaches the caller, and AfterSendMessage is not run.
					returnVal = new ErrorResponse( this.GetType().FullName, ex ).Xml;

					if( this.IsWorkstationModeServerProxy == true )
					{
						_controller.ResultOfLastServerRequest = ServerRequestResult.FailedHostConnection;
					}
				}

				// Runs after both success and the caught failure, so the policy sees either the
				// real response or the ErrorResponse XML.
				returnVal = _policy.AfterSendMessage( myMessageCookie, returnVal );
			}

			return returnVal;
		}

		void IMessageChannel.PostMessage( string messageTypeDescriptorAsXml, object argument, IPostMessageReturn postMessageReturn )
		{
			VerboseTrace.WriteLine( this, "Invoked" );

			IPostMessageReturn myPostMessageReturn = postMessageReturn;
			// Only workstation-mode server proxies wrap and track the callback. A null callback is
			// passed through as null.
			if( myPostMessageReturn != null && this.IsWorkstationModeServerProxy == true )
			{
				// We need a PostMessageReturnProxy to so that we can detect when the callback has been been received so that we 
				// can remove it from the _postMessageReturnProxies collection held within IMessageBoardProxy.
				myPostMessageReturn = new PostMessageReturnProxy( postMessageReturn, this );
				RegisterPostMessageReturnProxy( myPostMessageReturn );
			}

			long myMessageCookie = System.Threading.Interlocked.Increment( ref _messageCookie );

			// The policy receives the wrapped sink, not the caller's original one. A false return
			// skips both the post and AfterPostMessage.
			if( _policy.BeforePostMessage( myMessageCookie, ref messageTypeDescriptorAsXml, argument, myPostMessageReturn ) == true )
			{
				VerboseTrace.WriteLine( this, "About to PostMessage" );
				try
				{
					InternalMessageChannel.PostMessage( messageTypeDescriptorAsXml, argument, myPostMessageReturn );

					// Once we coded this using the delegation model the state was no longer getting updated.
					// Finesse the state update now in the continuation phase of the message call so that we don't throw an
					// exception back to the caller.  The place we would get a problem is that the OnSend() call will be
					// blocked if the remote machine is offline (and hasn't timed out).  At the point where it finally unblocks
					// we no longer want to throw an exception and take down the app (or LS1 context).
					if( this.IsWorkstationModeServerProxy == true )
					{
						_controller.ResultOfLastServerRequest = ServerRequestResult.Success;
					}
				}
				catch( NullReferenceException ex )
				{
					// PostMessage has no return value, so the error is delivered through the
					// callback. Without a callback the failure is only recorded in the controller
					// status.
					if( myPostMessageReturn != null )
					{
						ErrorResponse returnVal = new ErrorResponse( this.GetType().FullName, ex );
						myPostMessageReturn.MessageResponse = returnVal.Xml;

						if( this.IsWorkstationModeServerProxy == true )
						{
							UnregisterPostMessageReturnProxy( myPostMessageReturn );
						}
					}

					if( this.IsWorkstationModeServerProxy == true )
					{
						_controller.ResultOfLastServerRequest = ServerRequestResult.FailedHostConnection;
					}
				}

				// Runs after either outcome, as AfterSendMessage does.
				_policy.AfterPostMessage( myMessageCookie );
			}
		}

		#endregion	

		#region implementation

		/// <summary>
		/// Returns an instance of our delegate channel if one is present, constructs it if one isn't.
		/// </summary>
		protected IMessageChannel InternalMessageChannel
		{
			get
			{
				if( _messageChannel == null )
				{
					// Created on first use and kept for the life of the proxy. The policy's
					// Controller must already be set by Initialize.
					_messageChannel = _policy.CreateMessageChannel();
				}

				return _messageChannel;
			}
		}

		

		private bool IsWorkstationModeServerProxy
		{
			get
			{
				return _isWorkstationModeServerProxy;
			}
		}

		#endregion
		#region data

		/// <summary>
		/// IServiceHostController controlling the platform
		/// </summary>
		private IServiceHostController _controller;

		/// <summary>
		/// IMessageChannel that this proxy delegates to for doing the actual work
		/// </summary>
		private IMessageChannel _messageChannel;

		/// <summary>
		/// Cookie to tie together requests as they are issued and then come back in the callback.
		/// </summary>
		private long _messageCookie = 0;

		private IMessageBoardProxyPolicy _policy;

		/// <summary>
		/// Keeps each wrapping proxy referenced from registration until its callback unregisters
		/// it.
		/// </summary>
		private List<IPostMessageReturn> _postMessageReturnProxies = new List<IPostMessageReturn>();

		private bool _isWorkstationModeServerProxy;

		#endregion
	}
}
