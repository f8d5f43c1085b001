// Stand-in for the messaging library (Sage.Messaging): reads a message type descriptor, the plain XML
//   <MessageTypeDescriptor MessageId="ID"><Parameter Name="NAME" Value="VALUE" />...[<MessageTypeDescriptor ...>]</MessageTypeDescriptor>
// whose one inner descriptor, where there is one, is the message that this one wraps.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Sage.Messaging
{
	public class MessageTypeDescriptorReader
	{
		public MessageTypeDescriptorReader( String messageTypeDescriptorAsXml )
		{
			_descriptor = XElement.Parse( messageTypeDescriptorAsXml );
		}

		public String MessageId
		{
			get
			{
				return (String)_descriptor.Attribute( "MessageId" );
			}
		}

		/// <summary>
		/// The value of the named parameter, or null where the descriptor has none.
		/// </summary>
		public String this[String name]
		{
			get
			{
				XElement parameter = _descriptor.Elements( "Parameter" ).FirstOrDefault( p => (String)p.Attribute( "Name" ) == name );
				return ( parameter == null ) ? null : (String)parameter.Attribute( "Value" );
			}
		}

		/// <summary>
		/// The descriptor that this one wraps, or null.
		/// </summary>
		public String ExtendedXml
		{
			get
			{
				XElement extended = _descriptor.Element( _descriptor.Name );
				return ( extended == null ) ? null : extended.ToString( SaveOptions.DisableFormatting );
			}
		}

		private readonly XElement _descriptor;
	}
}
