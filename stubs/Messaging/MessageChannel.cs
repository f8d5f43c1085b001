// Stand-in for the messaging library (Sage.Messaging): the channel, sink and board contracts, and the argument
// that a service host hands on with the context of the machine and session that a message came from.
using System;

namespace Sage.Messaging
{
	/// <summary>
	/// An endpoint that takes messages: a message board, or a target that a routing catalog names.
	/// </summary>
	public interface IMessageChannel
	{
		String SendMessage( String messageTypeDescriptorAsXml, Object argument );
		void PostMessage( String messageTypeDescriptorAsXml, Object argument, IPostMessageReturn messageResponseSink );
	}

	/// <summary>
	/// The callback that receives the answer to a posted message.
	/// </summary>
	public interface IPostMessageReturn
	{
		String MessageResponse { set; }
	}

	/// <summary>
	/// A board that routes each message to the targets that its routing catalog lists for the message id.
	/// </summary>
	public interface IMessageBoard
	{
		String SendMessage( String messageTypeDescriptorAsXml, Object argument );
		void PostMessage( String messageTypeDescriptorAsXml, Object argument, IPostMessageReturn messageResponseSink );
		IRoutingCatalog RoutingCatalog { get; }
	}

	public interface IMessageBoardIdentifier
	{
		String Id { get; }
	}

	public interface IServiceHostContextMessageArgument
	{
		Object Argument { get; }
		String OriginatorMachineName { get; }
		String OriginatorTerminalServicesSessionUserName { get; set; }
		String OriginatorTerminalServicesSessionId { get; set; }
	}

	/// <summary>
	/// A message's argument with the machine, and the Terminal Services user and session, that the message came from.
	/// </summary>
	[Serializable]
	public class ServiceHostContextMessageArgument : IServiceHostContextMessageArgument
	{
		public ServiceHostContextMessageArgument( String originatorMachineName, Object argument )
		{
			_originatorMachineName = originatorMachineName;
			_argument = argument;
		}

		public Object Argument
		{
			get
			{
				return _argument;
			}
		}

		public String OriginatorMachineName
		{
			get
			{
				return _originatorMachineName;
			}
		}

		public String OriginatorTerminalServicesSessionUserName { get; set; }

		public String OriginatorTerminalServicesSessionId { get; set; }

		private readonly Object _argument;
		private readonly String _originatorMachineName;
	}
}
