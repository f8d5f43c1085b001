using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using Sage.Messaging;
using Sage.ServiceHost;
using Xunit;
using ServiceHostProgram = ExampleServiceHost.ServiceHost;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Sage.Messaging.Service.Tests
{
	/// <summary>
	/// Starts the example host in the modes that a test asks for, and stops them after the test; publishes the targets
	/// that the tests' routing catalogs name, at tcp://localhost:50200/NAME.rem.
	/// </summary>
	public abstract class HostedTest : IDisposable
	{
		protected const String Hello = "<MessageTypeDescriptor MessageId=\"Sample.Hello\" />";
		protected const String WorkstationUri = "tcp://localhost:50101/";
		protected const String ServerUri = "tcp://localhost:50102/";

		static HostedTest()
		{
			IDictionary properties = new Hashtable();
			properties["name"] = "tests";
			properties["port"] = 50200;
			BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();
			serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;
			ChannelServices.RegisterChannel( new TcpChannel( properties, new BinaryClientFormatterSinkProvider(), serverSinkProvider ), false );
			foreach( String name in new String[] { "ServerHello", "WorkstationHello", "ConsoleHello", "AliceHello", "BobHello" } )
			{
				Targets[name] = new Target( name );
				RemotingServices.Marshal( Targets[name], name + ".rem" );
			}
		}

		protected HostedTest()
		{
			WriteCatalog( "ServerMode", "ServerHello" );
		}

		protected static readonly Dictionary<String, Target> Targets = new Dictionary<String, Target>();

		protected ServiceHostProgram Start( OperatingMode mode )
		{
			ServiceHostProgram host = new ServiceHostProgram( mode );
			host.Start();
			_hosts.Insert( 0, host );
			return host;
		}

		public void Dispose()
		{
			StopAll();
		}

		/// <summary>
		/// Stops the hosts that the test started, and takes away the workstation-mode catalog folder.
		/// </summary>
		protected void StopAll()
		{
			foreach( ServiceHostProgram host in _hosts )
			{
				host.Stop();
			}
			_hosts.Clear();
			if( Directory.Exists( CatalogFolder( "WorkstationMode" ) ) )
			{
				Directory.Delete( CatalogFolder( "WorkstationMode" ), true );
			}
		}

		/// <summary>
		/// Routes Sample.Hello to a target, in the routing catalog folder of a mode.
		/// </summary>
		protected static void WriteCatalog( String mode, String targetName )
		{
			Directory.CreateDirectory( CatalogFolder( mode ) );
			File.WriteAllText( Path.Combine( CatalogFolder( mode ), "tests.dat" ), String.Format( "<RoutingCatalog><RoutingCatalogMessage MessageId=\"Sample.Hello\">" +
				"<RoutingCatalogTarget TargetId=\"{0}\" URI=\"tcp://localhost:50200/{0}.rem\" /></RoutingCatalogMessage></RoutingCatalog>", targetName ) );
		}

		private static String CatalogFolder( String mode )
		{
			return Path.Combine( MessagingConfigLocator.RoutingCatalogFoldersPathName, "Sage.LS1.ServiceHost", "1.0", mode );
		}

		/// <summary>
		/// A message descriptor with parameters (name, value, ...), wrapping another one where it is given.
		/// </summary>
		protected static String Descriptor( String messageId, String extendedXml, params String[] parameters )
		{
			String xml = "<MessageTypeDescriptor MessageId=\"" + messageId + "\">";
			for( int i = 0; i < parameters.Length; i += 2 )
			{
				xml += "<Parameter Name=\"__ServiceHost.ParamName." + parameters[i] + "\" Value=\"" + parameters[i + 1] + "\" />";
			}
			return xml + extendedXml + "</MessageTypeDescriptor>";
		}

		protected static String InSession( String userName, String sessionId, String extendedXml )
		{
			return Descriptor( "__ServiceHost.MessageId.TERMINAL_SERVICES_SESSION", extendedXml, "OriginatorTerminalServicesSessionUserName", userName, "OriginatorTerminalServicesSessionId", sessionId );
		}

		protected static String AddRunningTarget( String targetName )
		{
			return Descriptor( "__ServiceHost.MessageId.TARGET_CACHE", null, "OperationType", "__ServiceHost.ParamValue.OperationType.AddRunningTarget", "TargetMsgId", "Sample.Hello",
				"TargetId", targetName, "Url", "tcp://localhost:50200/" + targetName + ".rem", "QualifiedTypeName", "Sage.Messaging.IMessageTargetWithReturn" );
		}

		protected static IMessageChannel Channel( String uri )
		{
			return (IMessageChannel)Activator.GetObject( typeof( IMessageChannel ), uri );
		}

		private readonly List<ServiceHostProgram> _hosts = new List<ServiceHostProgram>();
	}

	/// <summary>
	/// A target that answers with its name and keeps the last argument that it got.
	/// </summary>
	public sealed class Target : MarshalByRefObject, IMessageChannel
	{
		public Target( String name )
		{
			_name = name;
		}

		public Object LastArgument { get; private set; }

		public override Object InitializeLifetimeService()
		{
			return null;
		}

		public String SendMessage( String messageTypeDescriptorAsXml, Object argument )
		{
			LastArgument = argument;
			return _name + " answers";
		}

		public void PostMessage( String messageTypeDescriptorAsXml, Object argument, IPostMessageReturn messageResponseSink )
		{
			throw new NotSupportedException();
		}

		private readonly String _name;
	}

	/// <summary>
	/// Keeps the responses that come back to a posted message.
	/// </summary>
	public sealed class Sink : MarshalByRefObject, IPostMessageReturn
	{
		public String MessageResponse
		{
			set
			{
				_responses.Add( value );
			}
		}

		public override Object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// The responses that came back, once as many as expected have.
		/// </summary>
		public String Take( int count )
		{
			String responses = String.Empty;
			for( int i = 0; i < count; i++ )
			{
				String response;
				Assert.True( _responses.TryTake( out response, 10000 ), "no response came back" );
				responses += response;
			}
			return responses;
		}

		private readonly BlockingCollection<String> _responses = new BlockingCollection<String>();
	}
}
