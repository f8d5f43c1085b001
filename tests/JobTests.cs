/*
 * Tests of the example service host that drive running hosts over TCP remoting: each test starts
 * server-mode and/or workstation-mode hosts through HostedTest, gets proxies to their published
 * boards by URI, and checks the routing by the answers and last arguments of the Target objects on
 * port 50200. Before each test, the server-mode catalog routes Sample.Hello to ServerHello. After
 * it, the workstation-mode catalog folder is removed, so workstation routing comes only from what
 * a test writes or adds to the target cache. Session behaviour depends on Wtsapi32 and
 * TerminalServices state, which some tests change and then restore in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Threading;
using Sage.Messaging;
using Sage.PInvoke;
using Sage.ServiceHost;
using Xunit;
using ServiceHostProgram = ExampleServiceHost.ServiceHost;

namespace Sage.Messaging.Service.Tests
{
	public class JobTests : HostedTest
	{
		/// <summary>
		/// Each get makes a new proxy to the workstation host's local board, seen through its
		/// broadcast interface; it only answers while a workstation-mode host runs.
		/// </summary>
		private static IBrodcastToLocalTerminalServicesMessageBoards LocalBroadcast
		{
			get
			{
				return (IBrodcastToLocalTerminalServicesMessageBoards)Activator.GetObject( typeof( IBrodcastToLocalTerminalServicesMessageBoards ), WorkstationUri + "LocalMessageBoard.rem" );
			}
		}

		[Fact]
		public void StartPublishesEachPlugInAndStopTakesThemDown()
		{
			Start( OperatingMode.ServerMode );
			Start( OperatingMode.WorkstationMode );
			// Pairs of published URI and expected server type name without the
			// "Sage.Messaging.Service." prefix; both loops step by two, so the array must keep an
			// even length.
			String[] plugIns = { "LocalMessageBoard.rem", "WorkstationModeLocalMessageBoardProxy", "WorkstationModeServerMessageBoard.rem", "WorkstationModeServerMessageBoardProxy",
				"WorkstationModeNetworkBroadcastMessageBoard.rem", "WorkstationModeNetworkBroadcastMessageBoardProxy", "WorkstationModeServiceHostState.rem", "WorkstationModeServiceHostState",
				"ServerModeLocalMessageBoard.rem", "ServerModeLocalMessageBoardProxy", "ServerModeNetworkBroadcastMessageBoard.rem", "ServerModeNetworkBroadcastMessageBoardProxy" };
			for( int i = 0; i < plugIns.Length; i += 2 )
			{
				Assert.Equal( "Sage.Messaging.Service." + plugIns[i + 1], RemotingServices.GetServerTypeForUri( plugIns[i] ).FullName );
			}

			// the monitoring has made a board for each user session, not for the console or the listener
			String responses = LocalBroadcast.SendLocalBroadcastMessage( "nobody", "0", Hello, null );
			// Split leaves one more piece than there are matches: "a No target b No target c"
			// gives 3 pieces, so 2 boards answered.
			Assert.Equal( 2, responses.Split( new String[] { "No target" }, StringSplitOptions.None ).Length - 1 );

			// Stopped here rather than in Dispose so the unpublishing can be checked; Dispose then
			// finds an empty host list.
			StopAll();
			for( int i = 0; i < plugIns.Length; i += 2 )
			{
				// GetServerTypeForUri gives null once a URI is no longer marshalled.
				Assert.Null( RemotingServices.GetServerTypeForUri( plugIns[i] ) );
			}
		}

		[Fact]
		public void LocalBoardRoutesByTheCatalogFolderElseByTheDefaultCatalog()
		{
			// Written before Start so the host sees it when it starts; StopAll below deletes the
			// folder, so the second start finds none and falls back to the default catalog, which
			// has no route for Sample.Hello.
			WriteCatalog( "WorkstationMode", "WorkstationHello" );
			Start( OperatingMode.WorkstationMode );
			Assert.Contains( "WorkstationHello answers", Channel( WorkstationUri + "LocalMessageBoard.rem" ).SendMessage( Hello, null ) );
			Sink sink = new Sink();
			Channel( WorkstationUri + "LocalMessageBoard.rem" ).PostMessage( Hello, null, sink );
			Assert.Contains( "WorkstationHello answers", sink.Take( 1 ) );
			StopAll();

			StringWriter trace = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener( trace );
			// Trace.Listeners is process-wide, so the listener is removed in finally to stop it
			// capturing output from later tests.
			Trace.Listeners.Add( listener );
			try
			{
				Start( OperatingMode.WorkstationMode );
				Assert.Contains( "No target", Channel( WorkstationUri + "LocalMessageBoard.rem" ).SendMessage( Hello, null ) );
				Assert.Contains( "using default catalog", trace.ToString() );
			}
			finally
			{
				Trace.Listeners.Remove( listener );
			}
		}

		[Fact]
		public void TargetCacheAddsAndRemovesRunningTargets()
		{
			Start( OperatingMode.WorkstationMode );
			IMessageChannel localBoard = Channel( WorkstationUri + "LocalMessageBoard.rem" );
			// With no workstation catalog folder, the running target added to the cache is the
			// only route for Sample.Hello.
			Assert.Contains( "Type=\"Success\" TargetId=\"ConsoleHello\"", localBoard.SendMessage( AddRunningTarget( "ConsoleHello" ), null ) );
			Assert.Contains( "ConsoleHello answers", localBoard.SendMessage( Hello, null ) );

			// "AddRunningTarget" occurs only in the OperationType value of that descriptor, so
			// Replace changes just the operation.
			localBoard.SendMessage( AddRunningTarget( "ConsoleHello" ).Replace( "AddRunningTarget", "RemoveRunningTarget" ), null );
			Assert.Contains( "No target", localBoard.SendMessage( Hello, null ) );

			String response = localBoard.SendMessage( AddRunningTarget( "ConsoleHello" ).Replace( "AddRunningTarget", "Rename" ), null );
			// An unknown operation comes back as an Error response naming the target rather than
			// as a thrown exception.
			Assert.Contains( "Type=\"Error\" TargetId=\"ConsoleHello\">Unhandled operationType", response );
		}

		[Fact]
		public void EachTerminalServicesSessionHasItsOwnBoardUntilLogoff()
		{
			Start( OperatingMode.WorkstationMode );
			IMessageChannel localBoard = Channel( WorkstationUri + "LocalMessageBoard.rem" );
			// A target added inside session 2 lives on that session's board; neither session 3 nor
			// a message with no session sees it.
			localBoard.SendMessage( InSession( "alice", "2", AddRunningTarget( "AliceHello" ) ), null );
			Assert.Contains( "AliceHello answers", localBoard.SendMessage( InSession( "alice", "2", Hello ), null ) );
			Assert.Contains( "No target", localBoard.SendMessage( InSession( "bob", "3", Hello ), null ) );
			Assert.Contains( "No target", localBoard.SendMessage( Hello, null ) );

			// The board goes away some time after logoff, so the loop polls every 100 ms for up to
			// 10 seconds; the finally block logs session 2 back on for later tests.
			Wtsapi32.LogOff( 2 );
			try
			{
				DateTime deadline = DateTime.Now.AddSeconds( 10 );
				while( localBoard.SendMessage( InSession( "alice", "2", Hello ), null ).Contains( "AliceHello" ) )
				{
					Assert.True( DateTime.Now < deadline, "the board of a session that logged off stays" );
					Thread.Sleep( 100 );
				}
			}
			finally
			{
				Wtsapi32.LogOn( 2, "alice" );
			}
		}

		[Fact]
		public void NetworkBroadcastReachesTheOtherSessionsAndTheConsole()
		{
			Start( OperatingMode.WorkstationMode );
			IMessageChannel localBoard = Channel( WorkstationUri + "LocalMessageBoard.rem" );
			localBoard.SendMessage( InSession( "alice", "2", AddRunningTarget( "AliceHello" ) ), null );
			localBoard.SendMessage( InSession( "bob", "3", AddRunningTarget( "BobHello" ) ), null );
			localBoard.SendMessage( AddRunningTarget( "ConsoleHello" ), null );

			// A network broadcast from session 2 reaches the other session and the console but
			// skips the originating session.
			String responses = localBoard.SendMessage( Descriptor( "__ServiceHost.MessageId.NETWORK_BROADCAST", Hello, "OriginatorTerminalServicesSessionUserName", "alice", "OriginatorTerminalServicesSessionId", "2" ), null );
			Assert.Contains( "BobHello answers", responses );
			Assert.Contains( "ConsoleHello answers", responses );
			Assert.DoesNotContain( "AliceHello", responses );

			// A local broadcast from session 2 gets exactly one response: Bob's session, with
			// neither the console nor the originator.
			Assert.Equal( "<MessageResponses><MessageResponse Type=\"Response\" TargetId=\"BobHello\">BobHello answers</MessageResponse></MessageResponses>",
				LocalBroadcast.SendLocalBroadcastMessage( "alice", "2", Hello, null ) );
			Sink sink = new Sink();
			LocalBroadcast.PostLocalBroadcastMessage( "bob", "3", Hello, null, sink );
			Assert.Contains( "AliceHello answers", sink.Take( 1 ) );

			// This is static state, so it is restored in finally; while it is false, a local
			// broadcast reaches no session board and the result is empty.
			TerminalServices.IsInstalledInAppServerMode = false;
			try
			{
				Assert.Equal( "<MessageResponses />", LocalBroadcast.SendLocalBroadcastMessage( "alice", "2", Hello, null ) );
			}
			finally
			{
				TerminalServices.IsInstalledInAppServerMode = true;
			}
		}

		[Fact]
		public void ServerProxyForwardsToTheServerHost()
		{
			Start( OperatingMode.ServerMode );
			ServiceHostProgram workstation = Start( OperatingMode.WorkstationMode );
			// Set to a failure first, so the Success check below proves this send updated it.
			workstation.ResultOfLastServerRequest = ServerRequestResult.FailedHostConnection;
			IMessageChannel serverProxy = Channel( WorkstationUri + "WorkstationModeServerMessageBoard.rem" );
			Assert.Contains( "ServerHello answers", serverProxy.SendMessage( Hello, null ) );
			Assert.Equal( ServerRequestResult.Success, workstation.ResultOfLastServerRequest );

			Sink sink = new Sink();
			serverProxy.PostMessage( Hello, null, sink );
			Assert.Contains( "ServerHello answers", sink.Take( 1 ) );
		}

		[Fact]
		public void NetworkBroadcastRequestGoesToTheSessionsTheLocalBoardAndTheServer()
		{
			Start( OperatingMode.ServerMode );
			Start( OperatingMode.WorkstationMode );
			IMessageChannel localBoard = Channel( WorkstationUri + "LocalMessageBoard.rem" );
			localBoard.SendMessage( InSession( "alice", "2", AddRunningTarget( "AliceHello" ) ), null );
			localBoard.SendMessage( InSession( "bob", "3", AddRunningTarget( "BobHello" ) ), null );
			localBoard.SendMessage( AddRunningTarget( "ConsoleHello" ), null );
			// Wrapped three deep: a return address from machine ws1, then alice's session 2, then
			// the network broadcast request around Hello.
			String request = Descriptor( "__ServiceHost.MessageId.RETURN_ADDRESS", InSession( "alice", "2", Descriptor( "__ServiceHost.MessageId.NETWORK_BROADCAST_REQUEST", Hello ) ),
				"OriginatorMachineName", "ws1" );

			IMessageChannel networkBroadcast = Channel( WorkstationUri + "WorkstationModeNetworkBroadcastMessageBoard.rem" );
			Sink sink = new Sink();
			networkBroadcast.PostMessage( request, null, sink );
			// The post goes first; Send runs when the array is built, then Take(3) waits up to 10
			// seconds for each of the server, Bob and console responses.
			foreach( String responses in new String[] { networkBroadcast.SendMessage( request, null ), sink.Take( 3 ) } )
			{
				Assert.Contains( "ServerHello answers", responses );
				Assert.Contains( "BobHello answers", responses );
				Assert.Contains( "ConsoleHello answers", responses );
				Assert.DoesNotContain( "AliceHello", responses );
			}
		}

		[Fact]
		public void ServiceHostStateTellsWhetherTheServerAnswers()
		{
			Start( OperatingMode.WorkstationMode );
			IServiceHostState state = (IServiceHostState)Activator.GetObject( typeof( IServiceHostState ), WorkstationUri + "WorkstationModeServiceHostState.rem" );
			// Asked again on each read, so it is false with no server host and true once one has
			// started.
			Assert.False( state.IsServerResponsive );
			Start( OperatingMode.ServerMode );
			Assert.True( state.IsServerResponsive );
		}

		[Fact]
		public void ServerLocalBoardUnwrapsReturnAddressAndSession()
		{
			Start( OperatingMode.ServerMode );
			IMessageChannel serverBoard = Channel( ServerUri + "ServerModeLocalMessageBoard.rem" );
			Assert.Contains( "ServerHello answers", serverBoard.SendMessage( Descriptor( "__ServiceHost.MessageId.RETURN_ADDRESS", Hello, "OriginatorMachineName", "ws1" ), "hi" ) );
			// With a return address, the server board hands the target a
			// ServiceHostContextMessageArgument carrying the origin and the original "hi".
			ServiceHostContextMessageArgument argument = (ServiceHostContextMessageArgument)Targets["ServerHello"].LastArgument;
			Assert.Equal( "ws1", argument.OriginatorMachineName );
			Assert.Equal( "hi", argument.Argument );
			Assert.Null( argument.OriginatorTerminalServicesSessionUserName );

			serverBoard.SendMessage( Descriptor( "__ServiceHost.MessageId.RETURN_ADDRESS", InSession( "bob", "3", Hello ), "OriginatorMachineName", "ws1" ), "hi" );
			argument = (ServiceHostContextMessageArgument)Targets["ServerHello"].LastArgument;
			Assert.Equal( "bob", argument.OriginatorTerminalServicesSessionUserName );
			Assert.Equal( "3", argument.OriginatorTerminalServicesSessionId );

			// With no wrapper, the argument reaches the target unchanged.
			serverBoard.SendMessage( Hello, "hi" );
			Assert.Equal( "hi", Targets["ServerHello"].LastArgument );
		}

		[Fact]
		public void ServerNetworkBroadcastBoardHandsThePayloadToTheServerCatalog()
		{
			Start( OperatingMode.ServerMode );
			String request = Descriptor( "__ServiceHost.MessageId.RETURN_ADDRESS", InSession( "alice", "2", Descriptor( "__ServiceHost.MessageId.NETWORK_BROADCAST_REQUEST", Hello ) ),
				"OriginatorMachineName", "ws1" );
			// The server broadcast board strips all three wrappers and routes Hello through the
			// server catalog, keeping the origin in the argument.
			Assert.Contains( "ServerHello answers", Channel( ServerUri + "ServerModeNetworkBroadcastMessageBoard.rem" ).SendMessage( request, "hi" ) );
			ServiceHostContextMessageArgument argument = (ServiceHostContextMessageArgument)Targets["ServerHello"].LastArgument;
			Assert.Equal( "ws1", argument.OriginatorMachineName );
			Assert.Equal( "alice", argument.OriginatorTerminalServicesSessionUserName );
			Assert.Equal( "2", argument.OriginatorTerminalServicesSessionId );
			Assert.Equal( "hi", argument.Argument );
		}
	}
}
