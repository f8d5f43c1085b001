// Stand-in for the messaging library (Sage.Messaging): the answers of targets and boards, as the plain XML
//   <MessageResponse Type="Response|Success|Error" TargetId="ID" [Source="SOURCE"]>TEXT</MessageResponse>
// gathered as <MessageResponses>...</MessageResponses>.
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace Sage.Messaging
{
	public interface IMessageResponse
	{
		String Xml { get; }
		String TargetId { get; set; }
	}

	public interface IMessageResponses2
	{
		/// <summary>
		/// Adds every response of the other collection to this one.
		/// </summary>
		void Merge( MessageResponseCollection messageResponses );
	}

	/// <summary>
	/// One target's answer.
	/// </summary>
	public class MessageResponse : IMessageResponse
	{
		protected MessageResponse( String type, String targetId, String text )
		{
			_type = type;
			TargetId = targetId;
			Text = text;
		}

		/// <summary>
		/// The answer that a target gave.
		/// </summary>
		public static IMessageResponse Create( String targetId, String response )
		{
			return new MessageResponse( "Response", targetId, response );
		}

		public static bool IsMessageResponseCollection( String xml )
		{
			try
			{
				return xml != null && XElement.Parse( xml ).Name == CollectionName;
			}
			catch( XmlException )
			{
				return false;
			}
		}

		internal static MessageResponse FromXml( XElement response )
		{
			MessageResponse messageResponse = new MessageResponse( (String)response.Attribute( "Type" ), (String)response.Attribute( "TargetId" ), response.Value );
			messageResponse.Source = (String)response.Attribute( "Source" );
			return messageResponse;
		}

		public String TargetId { get; set; }

		public String Xml
		{
			get
			{
				XElement response = new XElement( ElementName, new XAttribute( "Type", _type ),
					( TargetId == null ) ? null : new XAttribute( "TargetId", TargetId ),
					( Source == null ) ? null : new XAttribute( "Source", Source ), Text );
				return response.ToString( SaveOptions.DisableFormatting );
			}
		}

		protected String Text { get; set; }

		protected String Source { get; set; }

		internal const String ElementName = "MessageResponse";
		internal const String CollectionName = "MessageResponses";
		private readonly String _type;
	}

	public class SuccessResponse : MessageResponse
	{
		public SuccessResponse( String targetId )
			: base( "Success", targetId, null )
		{
		}
	}

	public class ErrorResponse : MessageResponse
	{
		public ErrorResponse()
			: base( "Error", null, null )
		{
		}

		/// <summary>
		/// The error of an exception that the source caught.
		/// </summary>
		public ErrorResponse( String source, Exception exception )
			: base( "Error", null, exception.GetType().FullName + ": " + exception.Message )
		{
			Source = source;
		}

		public String Message
		{
			get
			{
				return Text;
			}
			set
			{
				Text = value;
			}
		}
	}

	/// <summary>
	/// The answers of several targets.
	/// </summary>
	public class MessageResponseCollection : IMessageResponses2
	{
		public MessageResponseCollection()
		{
		}

		/// <summary>
		/// Reads a collection's Xml, or one response's Xml as a collection of one.
		/// </summary>
		public MessageResponseCollection( String xml )
		{
			XElement root = XElement.Parse( xml );
			foreach( XElement response in ( root.Name == MessageResponse.CollectionName ) ? root.Elements() : new XElement[] { root } )
			{
				_responses.Add( MessageResponse.FromXml( response ) );
			}
		}

		public void Add( IMessageResponse messageResponse )
		{
			_responses.Add( messageResponse );
		}

		void IMessageResponses2.Merge( MessageResponseCollection messageResponses )
		{
			_responses.AddRange( messageResponses._responses );
		}

		public String Xml
		{
			get
			{
				XElement root = new XElement( MessageResponse.CollectionName );
				foreach( IMessageResponse response in _responses )
				{
					root.Add( XElement.Parse( response.Xml ) );
				}
				return root.ToString( SaveOptions.DisableFormatting );
			}
		}

		private readonly List<IMessageResponse> _responses = new List<IMessageResponse>();
	}
}
