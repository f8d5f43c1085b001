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

	/// <summary>
	/// The entries of a catalog, found and removed by their ids.
	/// </summary>
	public class RoutingCatalogCollection<T>
	{
		protected RoutingCatalogCollection( Func<T, String> idOf )
		{
			_idOf = idOf;
		}

		public T Find( String id )
		{
			return _entries.Find( entry => _idOf( entry ) == id );
		}

		public void Add( T entry )
		{
			_entries.Add( entry );
		}

		public void Remove( String id )
		{
			_entries.RemoveAll( entry => _idOf( entry ) == id );
		}

		public int Count
		{
			get
			{
				return _entries.Count;
			}
		}

		internal T[] ToArray()
		{
			return _entries.ToArray();
		}

		private readonly Func<T, String> _idOf;
		private readonly List<T> _entries = new List<T>();
	}

	public class RoutingCatalogTargetCollection : RoutingCatalogCollection<IRoutingCatalogTarget>
	{
		public RoutingCatalogTargetCollection()
			: base( target => target.TargetId )
		{
		}
	}

	public class RoutingCatalogMessageCollection : RoutingCatalogCollection<IRoutingCatalogMessage>
	{
		public RoutingCatalogMessageCollection()
			: base( message => message.MessageId )
		{
		}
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
