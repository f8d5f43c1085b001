// Stand-in for the messaging library (Sage.Messaging): the board that routes a message to the targets of its
// catalog over .NET Remoting, the factory that makes boards from catalog files, and the catalogs' settings.
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using Sage.Diagnostics;

namespace Sage.Messaging
{
	/// <summary>
	/// Where the routing catalogs are: settings, relative to the program's folder.
	/// </summary>
	public static class MessagingConfigLocator
	{
		public static String RoutingCatalogFoldersPathName
		{
			get
			{
				return Setting( "RoutingCatalogFoldersPathName" );
			}
		}

		internal static String DefaultRoutingCatalogFile
		{
			get
			{
				return Setting( "DefaultRoutingCatalogFile" );
			}
		}

		private static String Setting( String name )
		{
			return Path.Combine( AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings[name] );
		}
	}

	public static class MessageBoardFactory
	{
		/// <summary>
		/// A new board from every catalog file in the folder that fits the pattern.  The stand-in's catalogs are plain XML:
		/// the key is not used.
		/// </summary>
		public static IMessageBoard CreateMessageBoardFromCatalogFolder( String catalogFolder, String searchPattern, byte[] key )
		{
			RoutingCatalog catalog = new RoutingCatalog();
			foreach( String catalogFile in Directory.GetFiles( catalogFolder, searchPattern ) )
			{
				catalog.Load( catalogFile );
			}
			return new MessageBoard( catalog );
		}

		public static IMessageBoard CreateMessageBoardFromDefaultCatalogFile()
		{
			RoutingCatalog catalog = new RoutingCatalog();
			catalog.Load( MessagingConfigLocator.DefaultRoutingCatalogFile );
			return new MessageBoard( catalog );
		}
	}

	internal sealed class MessageBoard : IMessageBoard, IMessageBoardIdentifier
	{
		public MessageBoard( RoutingCatalog catalog )
		{
			_catalog = catalog;
		}

		public String Id
		{
			get
			{
				return _id;
			}
		}

		public IRoutingCatalog RoutingCatalog
		{
			get
			{
				return _catalog;
			}
		}

		public String SendMessage( String messageTypeDescriptorAsXml, Object argument )
		{
			return Send( messageTypeDescriptorAsXml, argument, TargetsOf( messageTypeDescriptorAsXml ) );
		}

		/// <summary>
		/// Routes the message off the caller's thread, to the targets that the catalog lists now, and hands the answers to the sink.
		/// </summary>
		public void PostMessage( String messageTypeDescriptorAsXml, Object argument, IPostMessageReturn messageResponseSink )
		{
			IRoutingCatalogTarget[] targets = TargetsOf( messageTypeDescriptorAsXml );
			ThreadPool.QueueUserWorkItem( delegate
			{
				String response = Send( messageTypeDescriptorAsXml, argument, targets );
				try
				{
					if( messageResponseSink != null )
					{
						messageResponseSink.MessageResponse = response;
					}
				}
				catch( Exception ex )
				{
					ErrorTrace.WriteLine( this, "Could not return the response to the sender: {0}", ex.Message );
				}
			} );
		}

		private IRoutingCatalogTarget[] TargetsOf( String messageTypeDescriptorAsXml )
		{
			IRoutingCatalogMessage message = _catalog.RoutingCatalogMessages.Find( new MessageTypeDescriptorReader( messageTypeDescriptorAsXml ).MessageId );
			return ( message == null ) ? new IRoutingCatalogTarget[0] : message.RoutingCatalogTargets.ToArray();
		}

		private String Send( String messageTypeDescriptorAsXml, Object argument, IRoutingCatalogTarget[] targets )
		{
			MessageResponseCollection responses = new MessageResponseCollection();
			if( targets.Length == 0 )
			{
				ErrorResponse error = new ErrorResponse();
				error.Message = String.Format( "No target in message board '{0}' takes message '{1}'", _id, new MessageTypeDescriptorReader( messageTypeDescriptorAsXml ).MessageId );
				responses.Add( error );
			}
			foreach( IRoutingCatalogTarget target in targets )
			{
				try
				{
					IMessageChannel channel = (IMessageChannel)Activator.GetObject( typeof( IMessageChannel ), target.URI );
					responses.Add( MessageResponse.Create( target.TargetId, channel.SendMessage( messageTypeDescriptorAsXml, argument ) ) );
				}
				catch( Exception ex )
				{
					ErrorResponse error = new ErrorResponse( _id, ex );
					error.TargetId = target.TargetId;
					responses.Add( error );
				}
			}
			return responses.Xml;
		}

		private readonly RoutingCatalog _catalog;
		private readonly String _id = Guid.NewGuid().ToString();
	}
}
