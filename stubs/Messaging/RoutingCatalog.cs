// Stand-in for the messaging library (Sage.Messaging): the routing catalog, which names the targets of each message.
// A catalog file is the plain XML
//   <RoutingCatalog><RoutingCatalogMessage MessageId="ID"><RoutingCatalogTarget TargetId="ID" URI="tcp://HOST:PORT/NAME.rem" ... />...</RoutingCatalogMessage>...</RoutingCatalog>
// with the target's properties as attributes.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Sage.Messaging
{
	public interface IRoutingCatalog
	{
		RoutingCatalogMessageCollection RoutingCatalogMessages { get; }
	}

	public interface IRoutingCatalogMessage
	{
		String MessageId { get; set; }
		RoutingCatalogTargetCollection RoutingCatalogTargets { get; }
	}

	public interface IRoutingCatalogTarget
	{
		String Assembly { get; set; }
		String CacheTarget { get; set; }
		String ExecutionEnvironment { get; set; }
		String HasReturnParams { get; set; }
		String Location { get; set; }
		String QualifiedTypeName { get; set; }
		String TargetId { get; set; }
		String URI { get; set; }
	}

	public class RoutingCatalogTarget : IRoutingCatalogTarget
	{
		public String Assembly { get; set; }
		public String CacheTarget { get; set; }
		public String ExecutionEnvironment { get; set; }
		public String HasReturnParams { get; set; }
		public String Location { get; set; }
		public String QualifiedTypeName { get; set; }
		public String TargetId { get; set; }
		public String URI { get; set; }
	}

	public class RoutingCatalogMessage : IRoutingCatalogMessage
	{
		public String MessageId { get; set; }

		public RoutingCatalogTargetCollection RoutingCatalogTargets
		{
			get
			{
				return _targets;
			}
		}

		private readonly RoutingCatalogTargetCollection _targets = new RoutingCatalogTargetCollection();
	}

	public class RoutingCatalogTargetCollection
	{
		public IRoutingCatalogTarget Find( String targetId )
		{
			return _targets.Find( target => target.TargetId == targetId );
		}

		public void Add( IRoutingCatalogTarget target )
		{
			_targets.Add( target );
		}

		public void Remove( String targetId )
		{
			_targets.RemoveAll( target => target.TargetId == targetId );
		}

		public int Count
		{
			get
			{
				return _targets.Count;
			}
		}

		internal IRoutingCatalogTarget[] ToArray()
		{
			return _targets.ToArray();
		}

		private readonly List<IRoutingCatalogTarget> _targets = new List<IRoutingCatalogTarget>();
	}

	public class RoutingCatalogMessageCollection
	{
		public IRoutingCatalogMessage Find( String messageId )
		{
			return _messages.Find( message => message.MessageId == messageId );
		}

		public void Add( IRoutingCatalogMessage message )
		{
			_messages.Add( message );
		}

		public void Remove( String messageId )
		{
			_messages.RemoveAll( message => message.MessageId == messageId );
		}

		private readonly List<IRoutingCatalogMessage> _messages = new List<IRoutingCatalogMessage>();
	}

	internal class RoutingCatalog : IRoutingCatalog
	{
		public RoutingCatalogMessageCollection RoutingCatalogMessages
		{
			get
			{
				return _messages;
			}
		}

		/// <summary>
		/// Adds the messages and targets of a catalog file.
		/// </summary>
		public void Load( String catalogFile )
		{
			foreach( XElement messageElement in XElement.Load( catalogFile ).Elements( "RoutingCatalogMessage" ) )
			{
				String messageId = (String)messageElement.Attribute( "MessageId" );
				IRoutingCatalogMessage message = _messages.Find( messageId );
				if( message == null )
				{
					message = new RoutingCatalogMessage();
					message.MessageId = messageId;
					_messages.Add( message );
				}
				foreach( XElement targetElement in messageElement.Elements( "RoutingCatalogTarget" ) )
				{
					RoutingCatalogTarget target = new RoutingCatalogTarget();
					foreach( XAttribute attribute in targetElement.Attributes() )
					{
						typeof( RoutingCatalogTarget ).GetProperty( attribute.Name.LocalName ).SetValue( target, attribute.Value );
					}
					message.RoutingCatalogTargets.Add( target );
				}
			}
		}

		private readonly RoutingCatalogMessageCollection _messages = new RoutingCatalogMessageCollection();
	}
}
