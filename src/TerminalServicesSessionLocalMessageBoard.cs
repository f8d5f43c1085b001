/*
 * A per-session message board that the workstation board creates for each Terminal Services
 * session. Its send and post log the message id together with the internal board's id. They then
 * run the full routing of WorkstationModeLocalMessageBoard, which logs the same line again.
 */
using Sage.Diagnostics;
using Sage.Messaging;

namespace Sage.Messaging.Service
{
	internal class TerminalServicesSessionLocalMessageBoard : WorkstationModeLocalMessageBoard
	{
		public TerminalServicesSessionLocalMessageBoard()
		{
		}

		/// <summary>
		/// The reader is built only for this trace; base.SendMessage parses the descriptor a second
		/// time.
		/// </summary>
		protected override string SendMessage(string messageTypeDescriptorAsXml, object argument)
		{
			MessageTypeDescriptorReader reader = new MessageTypeDescriptorReader(messageTypeDescriptorAsXml);
			InfoTrace.WriteLine(this, "Received '{0}' for message board '{1}'", reader.MessageId, (InternalMessageBoard as IMessageBoardIdentifier).Id);
			return base.SendMessage(messageTypeDescriptorAsXml, argument);
		}

		protected override void PostMessage(string messageTypeDescriptorAsXml, object argument, IPostMessageReturn messageResponseSink)
		{
			MessageTypeDescriptorReader reader = new MessageTypeDescriptorReader(messageTypeDescriptorAsXml);
			InfoTrace.WriteLine(this, "Received '{0}' for message board '{1}'", reader.MessageId, (InternalMessageBoard as IMessageBoardIdentifier).Id);
			base.PostMessage(messageTypeDescriptorAsXml, argument, messageResponseSink);
		}
	}
}
