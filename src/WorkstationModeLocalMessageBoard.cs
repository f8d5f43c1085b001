/*
 * Routes messages for a workstation-mode local message board and keeps one child board for each
 * Terminal Services user session. SendMessage and PostMessage parse the descriptor, then pick one
 * of four routes by message id. They forward to the originator's session board, broadcast to the
 * other session boards and then to the network, edit the routing catalog under a writer lock, or
 * pass the message to the internal board under a reader lock.
 * SyncTerminalServicesSessionMessageBoards fills and prunes the session table. StartMonitoring
 * runs it at once, then a timer runs it every minute, and it runs again after each logon or logoff
 * event waited for on the thread pool. Changes to that table are made under its SyncRoot lock.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Sage.Diagnostics;
using Sage.Messaging;
using Sage.PInvoke;

namespace Sage.Messaging.Service
{
	internal class WorkstationModeLocalMessageBoard : LocalMessageBoardBase, IMessageChannel, IMonitorTerminalServices, IBrodcastToLocalTerminalServicesMessageBoards
	{
		/// <summary>
		/// These are bit flags for WTSWaitSystemEvent: the wait asks for both combined (96), and
		/// each bit of the returned flags is tested separately.
		/// </summary>
		private const uint WtsEventLogon = 32;
		private const uint WtsEventLogoff = 64;

		/// <summary>
		/// Such messages carry the originator's user name and session id as parameters, which
		/// select the session board that receives the inner descriptor.
		/// </summary>
		protected static bool IsTerminalServicesSessionMessage(MessageTypeDescriptorReader reader)
		{
			return reader.MessageId == SharedConstants.TerminalServicesSessionMessageId;
		}

		/// <summary>
		/// Matched by the literal id text; these messages go to the other session boards and then
		/// to the network.
		/// </summary>
		protected static bool IsNetworkBroadcastMessage(MessageTypeDescriptorReader reader)
		{
			return reader.MessageId == "__ServiceHost.MessageId.NETWORK_BROADCAST";
		}

		/// <summary>
		/// Target cache messages are the only ones that change the routing catalog, and so the only
		/// ones that take the writer lock.
		/// </summary>
		private static bool IsTargetCacheMessage(MessageTypeDescriptorReader reader)
		{
			return reader.MessageId == SharedConstants.TargetCacheMessageId;
		}

		public WorkstationModeLocalMessageBoard()
			: base(Config.WorkstationModeRoutingCatalogFolder)
		{
		}

		/// <summary>
		/// The explicit interface members forward to the protected virtual methods, so a session
		/// board's override is still reached when the board is called as an IMessageChannel.
		/// </summary>
		string IMessageChannel.SendMessage(string messageTypeDescriptorAsXml, object argument)
		{
			return this.SendMessage(messageTypeDescriptorAsXml, argument);
		}

		void IMessageChannel.PostMessage(string messageTypeDescriptorAsXml, object argument, IPostMessageReturn messageResponseSink)
		{
			this.PostMessage(messageTypeDescriptorAsXml, argument, messageResponseSink);
		}

		/// <summary>
		/// Sends to every session board except the originator's, matching keys on the user name and
		/// session id text. A collection response is merged; a plain response is wrapped with the
		/// session key text as its label, e.g. "UserName=bob, SessionId=3". Outside app-server mode
		/// nothing is sent and the Xml of an empty collection is returned. The table is enumerated
		/// without a lock here, and the broadcast branch of SendMessage holds SyncRoot around this
		/// call.
		/// </summary>
		string IBrodcastToLocalTerminalServicesMessageBoards.SendLocalBroadcastMessage(string userName, string sessionId, string messageTypeDescriptorAsXml, object argument)
		{
			MessageResponseCollection messageResponses = new MessageResponseCollection();
			if (TerminalServices.IsInstalledInAppServerMode)
			{
				TerminalServicesSessionKey originatorKey = new TerminalServicesSessionKey(userName, sessionId);
				VerboseTrace.WriteLine(this, "Begin Terminal Services session message board broadcasting message from:  {0}", originatorKey.ToString());
				foreach (DictionaryEntry entry in this._messageBoardsByTerminalServicesSessionKey)
				{
					VerboseTrace.WriteLine(this, "Broadcast candidate:  {0}", entry.Key.ToString());
					if (entry.Key.Equals(originatorKey))
					{
						VerboseTrace.WriteLine(this, "Skipping broadcast originator:  {0}", entry.Key.ToString());
					}
					else
					{
						VerboseTrace.WriteLine(this, "Sending broadcast message to message board:  {0}", entry.Key.ToString());
						string sessionMessageResponses = (entry.Value as IMessageChannel).SendMessage(messageTypeDescriptorAsXml, argument);
						if (MessageResponse.IsMessageResponseCollection(sessionMessageResponses))
						{
							((IMessageResponses2)messageResponses).Merge(new MessageResponseCollection(sessionMessageResponses));
						}
						else
						{
							messageResponses.Add(MessageResponse.Create(entry.Key.ToString(), sessionMessageResponses));
						}
					}
				}
				VerboseTrace.WriteLine(this, "End Terminal Services session message board broadcasting message from:  {0}", originatorKey.ToString());
			}
			return messageResponses.Xml;
		}

		/// <summary>
		/// Uses the same selection as SendLocalBroadcastMessage but posts instead, handing every
		/// session board the same response sink; nothing is merged here.
		/// </summary>
		void IBrodcastToLocalTerminalServicesMessageBoards.PostLocalBroadcastMessage(string userName, string sessionId, string messageTypeDescriptorAsXml, object argument, IPostMessageReturn messageResponseSink)
		{
			if (TerminalServices.IsInstalledInAppServerMode)
			{
				TerminalServicesSessionKey originatorKey = new TerminalServicesSessionKey(userName, sessionId);
				VerboseTrace.WriteLine(this, "Begin Terminal Services session message board broadcasting message from:  {0}", originatorKey.ToString());
				foreach (DictionaryEntry entry in this._messageBoardsByTerminalServicesSessionKey)
				{
					VerboseTrace.WriteLine(this, "Broadcast candidate:  {0}", entry.Key.ToString());
					if (entry.Key.Equals(originatorKey))
					{
						VerboseTrace.WriteLine(this, "Skipping broadcast originator:  {0}", entry.Key.ToString());
					}
					else
					{
						VerboseTrace.WriteLine(this, "Posting broadcast message to message board:  {0}", entry.Key.ToString());
						(entry.Value as IMessageChannel).PostMessage(messageTypeDescriptorAsXml, argument, messageResponseSink);
					}
				}
				VerboseTrace.WriteLine(this, "End Terminal Services session message board broadcasting message from:  {0}", originatorKey.ToString());
			}
		}

		/// <summary>
		/// Applies an add or a remove of one remote target to the internal board's routing catalog
		/// and returns a success or error response as Xml. Both callers hold the writer lock on
		/// _routingCatalogLock.
		/// </summary>
		private string HandleTargetCacheMessage(MessageTypeDescriptorReader reader)
		{
			string operationType = reader[SharedConstants.TargetCacheOperationTypeParamName];
			string targetMessageId = reader[SharedConstants.TargetMsgIdParamName];
			string targetId = reader[SharedConstants.TargetIdParamName];
			string url = reader[SharedConstants.UrlParamName];
			IRoutingCatalog routingCatalog = this.InternalMessageBoard.RoutingCatalog;
			IMessageResponse response;

			switch (operationType)
			{
			case SharedConstants.AddTargetCacheOperationTypeParamValue:

				string qualifiedTypeName = reader[SharedConstants.QualifiedTypeNameParamName];

				// An add is idempotent because the message entry and the target are each created
				// only when absent. A repeated add with a different URL or type name therefore
				// leaves the existing target unchanged but still reports success.
				IRoutingCatalogMessage catalogMessage = routingCatalog.RoutingCatalogMessages.Find(targetMessageId);

				if (catalogMessage == null)
				{
					catalogMessage = new RoutingCatalogMessage();
					catalogMessage.MessageId = targetMessageId;
					routingCatalog.RoutingCatalogMessages.Add(catalogMessage);
				}
	
				IRoutingCatalogTarget catalogTarget = catalogMessage.RoutingCatalogTargets.Find(targetId);

				if (catalogTarget == null)
				{
					catalogTarget = new RoutingCatalogTarget();
					catalogTarget.Assembly = "Sage.LS1.Messaging.Interfaces,Version=13.1.0.0,Culture=neutral,PublicKeyToken=3e78b2cabf12f868";
					catalogTarget.CacheTarget = "false";
					catalogTarget.ExecutionEnvironment = "managed";
					// Only a target declaring the with-return interface gets return parameters;
					// any other type name, including null, gives "false".
					catalogTarget.HasReturnParams = (qualifiedTypeName == "Sage.Messaging.IMessageTargetWithReturn") ? "true" : "false";
					catalogTarget.Location = "remote";
					catalogTarget.QualifiedTypeName = qualifiedTypeName;
					catalogTarget.TargetId = targetId;
					catalogTarget.URI = url;
					
					catalogMessage.RoutingCatalogTargets.Add(catalogTarget);
					InfoTrace.WriteLine(this, "Target added:  {0}", targetId);
				}

				response = new SuccessResponse(targetId);
				break;


			case SharedConstants.RemoveTargetCacheOperationTypeParamValue:
				IRoutingCatalogMessage catalogMessageForRemovalOfTarget = routingCatalog.RoutingCatalogMessages.Find(targetMessageId);
				if (catalogMessageForRemovalOfTarget != null)
				{
					// Removing the last target also drops its message entry, so this path leaves
					// no empty message entries. A remove for an unknown message id still reports
					// success.
					catalogMessageForRemovalOfTarget.RoutingCatalogTargets.Remove(targetId);
					if (catalogMessageForRemovalOfTarget.RoutingCatalogTargets.Count == 0)
					{
						routingCatalog.RoutingCatalogMessages.Remove(targetMessageId);
					}
					InfoTrace.WriteLine(this, "Target removed:  {0}", targetId);
				}
				response = new SuccessResponse(targetId);
				break;

			default:
				// An unknown or missing operation type produces an error response carrying the
				// target id and this text instead of throwing.
				string message = string.Format(CultureInfo.InvariantCulture, "Unhandled operationType='{0}' for MessageId='{1}'", operationType, reader.MessageId);
				response = new ErrorResponse();
				response.TargetId = targetId;
				(response as ErrorResponse).Message = message;
				break;
			}
			return response.Xml;
		}

		/// <summary>
		/// Guards the internal board's routing catalog. Target cache edits take it as writer and
		/// ordinary sends and posts take it as readers, so several messages can route at once but
		/// never while the catalog is being edited. Waits never time out.
		/// </summary>
		private readonly ReaderWriterLock _routingCatalogLock = new ReaderWriterLock();
        
		/// <summary>
		/// The session and broadcast routes forward reader.ExtendedXml, the inner descriptor, while
		/// the target cache and default routes work on the message as received.
		/// </summary>
		protected virtual string SendMessage(string messageTypeDescriptorAsXml, object argument)
		{
			string xml = string.Empty;
			MessageTypeDescriptorReader reader = new MessageTypeDescriptorReader(messageTypeDescriptorAsXml);
			InfoTrace.WriteLine(this, "Received '{0}' for message board '{1}'", reader.MessageId, (InternalMessageBoard as IMessageBoardIdentifier).Id);

			if (IsTerminalServicesSessionMessage(reader))
			{
				// The originator's board is created on first use, so a message from a session the
				// sync has not seen yet still gets a board.
				IMessageChannel messageBoard = MessageChannelForTerminalServicesSessionMessage(reader);
				xml = messageBoard.SendMessage(reader.ExtendedXml, argument);
			}
			else if (IsNetworkBroadcastMessage(reader))
			{
				MessageResponseCollection messageResponses = new MessageResponseCollection();
				// Held across the count check and the session broadcast, so the sync cannot add or
				// remove boards while SendLocalBroadcastMessage enumerates them. Enumerating a
				// Hashtable that is being modified would throw.
				lock (this._messageBoardsByTerminalServicesSessionKey.SyncRoot)
				{
					if (this._messageBoardsByTerminalServicesSessionKey.Count > 0)
					{
						// Obtain session key and broadcast to all terminal services sessions using a local message board
						string userName = reader[SharedConstants.OriginatorTerminalServicesSessionUserNameParamName];
						string sessionLogonId = reader[SharedConstants.OriginatorTerminalServicesSessionIdParamName];
						string terminalServicesSessionsMessageResponses = (this as IBrodcastToLocalTerminalServicesMessageBoards).SendLocalBroadcastMessage
							(
								userName,
								sessionLogonId,
								reader.ExtendedXml,
								argument
							);
						if (MessageResponse.IsMessageResponseCollection(terminalServicesSessionsMessageResponses))
						{
							((IMessageResponses2)messageResponses).Merge(new MessageResponseCollection(terminalServicesSessionsMessageResponses));
						}
						else
						{
							messageResponses.Add(MessageResponse.Create("LocalTerminalServicesSessions", terminalServicesSessionsMessageResponses));
						}
					}
				}
				// Broadcast to all network resources using a standard local message board
				string networkResourceMessageResponses = (this as IMessageChannel).SendMessage(reader.ExtendedXml, argument);
				if (MessageResponse.IsMessageResponseCollection(networkResourceMessageResponses))
				{
					((IMessageResponses2)messageResponses).Merge(new MessageResponseCollection(networkResourceMessageResponses));
				}
				else
				{
					messageResponses.Add(MessageResponse.Create(Dns.GetHostName(), networkResourceMessageResponses));
				}

				xml = messageResponses.Xml;
			}
			else if (IsTargetCacheMessage(reader))
			{
				VerboseTrace.WriteLine(this, "Locking InternalMessageBoard.RoutingCatalog");
				this._routingCatalogLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					VerboseTrace.WriteLine(this, "Locked InternalMessageBoard.RoutingCatalog");
					xml = this.HandleTargetCacheMessage(reader);
				}
				finally
				{
					this._routingCatalogLock.ReleaseWriterLock();
					VerboseTrace.WriteLine(this, "Unlocked InternalMessageBoard.RoutingCatalog");
				}
			}
			else
			{
				VerboseTrace.WriteLine(this, "Locking InternalMessageBoard.RoutingCatalog");
				this._routingCatalogLock.AcquireReaderLock(Timeout.Infinite);
				try
				{
					VerboseTrace.WriteLine(this, "Locked InternalMessageBoard.RoutingCatalog");
					// Ordinary messages go to the internal board unchanged, with the full original
					// descriptor.
					xml = this.InternalMessageBoard.SendMessage(messageTypeDescriptorAsXml, argument);
				}
				finally
				{
					this._routingCatalogLock.ReleaseReaderLock();
					VerboseTrace.WriteLine(this, "Unlocked InternalMessageBoard.RoutingCatalog");
				}
			}
			return xml;
		}

		/// <summary>
		/// Mirrors SendMessage but returns nothing. The session and broadcast routes pass the sink
		/// on, so replies from several boards can reach the same sink.
		/// </summary>
		protected virtual void PostMessage(string messageTypeDescriptorAsXml, object argument, IPostMessageReturn messageResponseSink)
		{
			MessageTypeDescriptorReader reader = new MessageTypeDescriptorReader(messageTypeDescriptorAsXml);
			InfoTrace.WriteLine(this, "Received '{0}' for message board '{1}'", reader.MessageId, (InternalMessageBoard as IMessageBoardIdentifier).Id);

			if (IsTerminalServicesSessionMessage(reader))
			{
				IMessageChannel messageBoard = MessageChannelForTerminalServicesSessionMessage(reader);
				messageBoard.PostMessage(reader.ExtendedXml, argument, messageResponseSink);
			}
			else if (IsNetworkBroadcastMessage(reader))
			{
				lock (this._messageBoardsByTerminalServicesSessionKey.SyncRoot)
				{
					if (this._messageBoardsByTerminalServicesSessionKey.Count > 0)
					{
						// Obtain session key and broadcast to all terminal services sessions using a local message board
						string userName = reader[SharedConstants.OriginatorTerminalServicesSessionUserNameParamName];
						string sessionLogonId = reader[SharedConstants.OriginatorTerminalServicesSessionIdParamName];
						(this as IBrodcastToLocalTerminalServicesMessageBoards).PostLocalBroadcastMessage
						(
							userName,
							sessionLogonId,
							reader.ExtendedXml,
							argument,
							messageResponseSink
						);
					}
				}
				// Broadcast to all network resources using a standard local message board
				(this as IMessageChannel).PostMessage(reader.ExtendedXml, argument, messageResponseSink);
			}
			else if (IsTargetCacheMessage(reader))
			{
				// Target cache edits complete synchronously; the result goes to the sink only when
				// one was supplied and is otherwise discarded.
				string xml;
				VerboseTrace.WriteLine(this, "Locking InternalMessageBoard.RoutingCatalog");
				this._routingCatalogLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					VerboseTrace.WriteLine(this, "Locked InternalMessageBoard.RoutingCatalog");
					xml = HandleTargetCacheMessage(reader);
				}
				finally
				{
					this._routingCatalogLock.ReleaseWriterLock();
					VerboseTrace.WriteLine(this, "Unlocked InternalMessageBoard.RoutingCatalog");
				}
				if (messageResponseSink != null)
				{
					messageResponseSink.MessageResponse = xml;
				}
			}
			else
			{
				VerboseTrace.WriteLine(this, "Locking InternalMessageBoard.RoutingCatalog");
				this._routingCatalogLock.AcquireReaderLock(Timeout.Infinite);
				try
				{
					VerboseTrace.WriteLine(this, "Locked InternalMessageBoard.RoutingCatalog");
					this.InternalMessageBoard.PostMessage(messageTypeDescriptorAsXml, argument, messageResponseSink);
				}
				finally
				{
					this._routingCatalogLock.ReleaseReaderLock();
					VerboseTrace.WriteLine(this, "Unlocked InternalMessageBoard.RoutingCatalog");
				}
			}
		}

		/// <summary>
		/// Runs one sync at once, creates the 60-second timer only if none exists, and queues the
		/// first logon or logoff wait. Monitor locks are reentrant, so the nested locks taken
		/// inside the sync do not deadlock. Outside app-server mode nothing is started.
		/// </summary>
		void IMonitorTerminalServices.StartMonitoring()
		{
			if (TerminalServices.IsInstalledInAppServerMode)
			{
				lock (this._messageBoardsByTerminalServicesSessionKey.SyncRoot)
				{
					this.SyncTerminalServicesSessionMessageBoards(null); // Avoid timer delay
					if (this._terminalServicesSessionSyncTimer == null)
					{
						VerboseTrace.WriteLine(this, "Starting Terminal Services session sync timer");
						this._terminalServicesSessionSyncTimer = new Timer(
							new TimerCallback(this.SyncTerminalServicesSessionMessageBoards), null, 
							_timerIntervalAsMilliseconds, _timerIntervalAsMilliseconds);
					}
					this.QueueUpWaitForTerminalServicesSystemEvent();
				}
			}
			else
			{
				VerboseTrace.WriteLine(this, "Bypassing Terminal Services monitoring ... Terminal Services not installed");
			}
		}

		/// <summary>
		/// Disposes the timer and clears the field so that a later StartMonitoring creates a new
		/// one. The event flags returned by the following WTSWaitSystemEvent call are ignored.
		/// </summary>
		void IMonitorTerminalServices.StopMonitoring()
		{
			if (TerminalServices.IsInstalledInAppServerMode)
			{
				if (this._terminalServicesSessionSyncTimer != null)
				{
					VerboseTrace.WriteLine(this, "Stopping Terminal Services session sync timer");
					this._terminalServicesSessionSyncTimer.Dispose();
					this._terminalServicesSessionSyncTimer = null;
				}
				VerboseTrace.WriteLine(this, "About to unblock any outstanding WTSWaitSystemEvent calls");
				uint eventFlags = 0;
				Wtsapi32.WTSWaitSystemEvent(IntPtr.Zero, 2147483648, out eventFlags);
			}
			else
			{
				VerboseTrace.WriteLine(this, "Bypassing Terminal Services monitoring ... Terminal Services not installed");
			}
		}

		/// <summary>
		/// Identifies a session board by user name and session id, both held as text. Equality and
		/// hashing both use the ToString text, so keys match only when both strings match
		/// case-sensitively; e.g. ("bob","3") and ("Bob","3") differ. A null part formats as empty
		/// text.
		/// </summary>
		private class TerminalServicesSessionKey
		{
			private string _userName;
			private string _sessionId;

			public TerminalServicesSessionKey(string userName, string sessionId)
			{
				this._userName = userName;
				this._sessionId = sessionId;
			}

			public override string ToString()
			{
				return string.Format(CultureInfo.InvariantCulture, "UserName={0}, SessionId={1}", this._userName, this._sessionId);
			}

			public override int GetHashCode()
			{
				return this.ToString().GetHashCode();
			}

			public override bool Equals(object obj)
			{
				bool isEqual = false;
				if (obj != null)
				{
					isEqual = (this.ToString() == ((TerminalServicesSessionKey)obj).ToString());
				}
				return isEqual;
			}

			/// <summary>
			/// True only when the session id, parsed as base-10, currently reports exactly this
			/// key's user name. A non-numeric id makes Convert throw; a failed query or a different
			/// name gives false.
			/// </summary>
			public bool IsSessionValid
			{
				get
				{
					bool isTerminalServicesSessionValid = false;
					IntPtr resultPtr = IntPtr.Zero;
					int bytesReturned = 0;
					string userName = string.Empty;

					if (Wtsapi32.WTSQuerySessionInformation(IntPtr.Zero,
															Convert.ToUInt32(this._sessionId, 10),
															WtsInfoClass.WTSUserName,
															ref resultPtr,
															ref bytesReturned))
					{
						userName = Marshal.PtrToStringAuto(resultPtr);

						// The unmanaged buffer is freed as soon as the name has been copied into a
						// managed string.
						Wtsapi32.WTSFreeMemory(resultPtr);
						resultPtr = IntPtr.Zero;

						if (userName == this._userName)
						{
							isTerminalServicesSessionValid = true;
						}
					}

					return isTerminalServicesSessionValid;
				}
			}
		}

		// Allows synchronization with SendMessage and PostMessage calls
		private Hashtable _messageBoardsByTerminalServicesSessionKey = new Hashtable();

		// Used to poll for Terminal Services sessions that are no longer valid;  clean up message boards accordingly
		private const long _timerIntervalAsMilliseconds = 60000;
		/// <summary>
		/// Non-null from StartMonitoring until StopMonitoring, and used as the guard against
		/// creating a second timer.
		/// </summary>
		private Timer _terminalServicesSessionSyncTimer = null;

		/// <summary>
		/// Looks up the originator's board from the descriptor parameters and creates one if
		/// needed. These ids are taken as sent, so they match sync-created keys only in the same
		/// decimal form, e.g. "2" and not "02".
		/// </summary>
		private IMessageChannel MessageChannelForTerminalServicesSessionMessage(MessageTypeDescriptorReader reader)
		{
			string userName = reader[SharedConstants.OriginatorTerminalServicesSessionUserNameParamName];
			string sessionLogonId = reader[SharedConstants.OriginatorTerminalServicesSessionIdParamName];

			IMessageChannel messageBoard = null;
			lock (this._messageBoardsByTerminalServicesSessionKey.SyncRoot)
			{
				TerminalServicesSessionKey terminalServicesSessionKey = new TerminalServicesSessionKey(userName, sessionLogonId);
				messageBoard = this.MessageChannelForTerminalServicesSessionKey(terminalServicesSessionKey);
			}
			return messageBoard;
		}

		/// <summary>
		/// A get-or-create under the table lock: the Contains check and the insert happen together,
		/// so concurrent callers for one key share a single board. The sync calls this only for its
		/// creation side effect.
		/// </summary>
		private IMessageChannel MessageChannelForTerminalServicesSessionKey(TerminalServicesSessionKey key)
		{
			IMessageChannel messageBoard = null;
			lock (this._messageBoardsByTerminalServicesSessionKey.SyncRoot)
			{
				if (this._messageBoardsByTerminalServicesSessionKey.Contains(key))
				{
					VerboseTrace.WriteLine(this, "Found existing message board for valid Terminal Services session '{0}'", key.ToString());
					messageBoard = (IMessageChannel)this._messageBoardsByTerminalServicesSessionKey[key];
				}
				else
				{
					VerboseTrace.WriteLine(this, "No existing message board for valid Terminal Services session '{0}';  creating", key.ToString());
					messageBoard = new TerminalServicesSessionLocalMessageBoard();
					this._messageBoardsByTerminalServicesSessionKey[key] = messageBoard;
				}
			}
			return messageBoard;
		}


		/// <summary>
		/// The signature fits TimerCallback, and the argument is unused. Two phases run under the
		/// table lock: first it prunes boards whose session no longer reports the key's user, then
		/// it adds boards for current user sessions.
		/// </summary>
		private void SyncTerminalServicesSessionMessageBoards(object dummy)
		{
			lock (this._messageBoardsByTerminalServicesSessionKey.SyncRoot)
			{
				VerboseTrace.WriteLine(this, "Searching for Terminal Services sessions which are no longer valid");
				// Keys to drop are collected first and removed after the loop, because modifying a
				// Hashtable while enumerating it makes the enumerator throw.
				ArrayList purgeCandidates = null;
				foreach (DictionaryEntry entry in this._messageBoardsByTerminalServicesSessionKey)
				{
					if ((entry.Key as TerminalServicesSessionKey).IsSessionValid == false)
					{
						VerboseTrace.WriteLine(this, "Found Terminal Services session which is no longer valid '{0}'", entry.Key.ToString());
						if (purgeCandidates == null)
						{
							purgeCandidates = new ArrayList();
						}
						purgeCandidates.Add(entry.Key);
					}
				}
				if (purgeCandidates != null)
				{
					foreach (TerminalServicesSessionKey terminalServicesSessionKey in purgeCandidates)
					{
						this._messageBoardsByTerminalServicesSessionKey.Remove(terminalServicesSessionKey);
						VerboseTrace.WriteLine(this, "Removed message board for Terminal Services session which is no longer valid '{0}'", terminalServicesSessionKey.ToString());
					}
				}

				VerboseTrace.WriteLine(this, "Searching for new Terminal Services sessions");
				IntPtr sessionInfos = IntPtr.Zero;
				uint sessionInfoCount = 0;
				try
				{
					if (Wtsapi32.WTSEnumerateSessions(IntPtr.Zero, 0/*Reserved*/, 1/*Version*/, ref sessionInfos, ref sessionInfoCount))
					{
						// Enumerate WtsSessionInfo structure results
						long sessionInfoIndex = (long)sessionInfos;
						for (int i = 0; i < sessionInfoCount; ++i)
						{
							WtsSessionInfo oneSessionInfo = (WtsSessionInfo)Marshal.PtrToStructure((IntPtr)sessionInfoIndex, typeof(WtsSessionInfo));
							sessionInfoIndex += Marshal.SizeOf(typeof(WtsSessionInfo));

							// Do not store references to the console session or listener sessions
							if (oneSessionInfo.SessionID != SafeWTSGetActiveConsoleSessionId() &&
								oneSessionInfo.State != WtsConnectStateClass.WTSListen)
							{
								IntPtr resultPtr = IntPtr.Zero;
								int bytesReturned = 0;
								string userName = null;
								try
								{
									bool querySessionInformation = Wtsapi32.WTSQuerySessionInformation
										(
											IntPtr.Zero,
											oneSessionInfo.SessionID,
											WtsInfoClass.WTSUserName,
											ref resultPtr,
											ref bytesReturned
										);
									// Captured straight after the query, so the value traced on
									// failure belongs to this call.
									int win32Error = Marshal.GetLastWin32Error();
									if (querySessionInformation == true)
									{
										userName = Marshal.PtrToStringAuto(resultPtr);
										// Only a non-empty user name creates a board; a session
										// with an empty name is skipped.
										if (userName != null && userName.Length > 0)
										{
											// The session id is stored as decimal text, e.g. 2
											// becomes "2", the form that IsSessionValid parses
											// back.
											TerminalServicesSessionKey terminalServicesSessionKey = new TerminalServicesSessionKey(userName, Convert.ToString((long)oneSessionInfo.SessionID, 10));
											MessageChannelForTerminalServicesSessionKey(terminalServicesSessionKey);
										}
									}
									else
									{
										InfoTrace.WriteLine(this, "WTSQuerySessionInformation returned error={0}", win32Error);
									}
								}
								finally
								{
									// Freed in finally, so the buffer is released even if
									// marshalling or board creation throws.
									if (resultPtr != IntPtr.Zero)
									{
										Wtsapi32.WTSFreeMemory(resultPtr);
										resultPtr = IntPtr.Zero;
									}
								}
							}
						}
					}
					else
					{
						ErrorTrace.WriteLine(this, "WTSEnumerateSessions returned error={0}", Marshal.GetLastWin32Error());
					}
				}
				finally
				{
					if (sessionInfos != IntPtr.Zero)
					{
						Wtsapi32.WTSFreeMemory(sessionInfos);
						sessionInfos = IntPtr.Zero;
					}
				}
			}
		}

		/// <summary>
		/// A thread-pool worker that blocks until a logon or logoff event. On either event it
		/// resyncs and queues the next wait, which keeps a chain of one pending wait. If the wait
		/// fails or returns without either flag, no new wait is queued and the chain ends until
		/// StartMonitoring queues another.
		/// </summary>
		private void WaitForTerminalServicesSystemEvent(object dummy)
		{
			uint eventFlags = 0;

			VerboseTrace.WriteLine(this, "Begin WTSWaitSystemEvent(WTS_EVENT_LOGON | WTS_EVENT_LOGOFF)");
			bool waitResult = Wtsapi32.WTSWaitSystemEvent(IntPtr.Zero, WtsEventLogoff | WtsEventLogon, out eventFlags);
			int win32Error = Marshal.GetLastWin32Error();
			VerboseTrace.WriteLine(this, "End WTSWaitSystemEvent(WTS_EVENT_LOGON | WTS_EVENT_LOGOFF);  waitResult={0}, eventFlags={1}", waitResult, eventFlags);

			if (waitResult == true)
			{
				// For example, with eventFlags 64 the logon test gives 64 & 32 = 0 and the logoff
				// test gives 64 & 64 = 64, so the logoff test matches.
				if ((eventFlags & WtsEventLogon) == WtsEventLogon ||
					(eventFlags & WtsEventLogoff) == WtsEventLogoff)
				{
					VerboseTrace.WriteLine(this, "WTS_EVENT_LOGON | WTS_EVENT_LOGOFF detected;  manually invoking SyncTerminalServicesSessionMessageBoards");
					lock (this._messageBoardsByTerminalServicesSessionKey.SyncRoot)
					{
						this.SyncTerminalServicesSessionMessageBoards(null); // Avoid timer delay
						this.QueueUpWaitForTerminalServicesSystemEvent();
					}
				}
			}
			else
			{
				ErrorTrace.WriteLine(this, "WTSWaitSystemEvent(WTS_EVENT_LOGON | WTS_EVENT_LOGOFF) returned error={0}", win32Error);
			}
		}

		/// <summary>
		/// Each call adds one pending worker; StartMonitoring and each handled logon or logoff
		/// event are the only callers.
		/// </summary>
		private void QueueUpWaitForTerminalServicesSystemEvent()
		{
			VerboseTrace.WriteLine(this, "queueing up WaitForLogonEvent");
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.WaitForTerminalServicesSystemEvent));
		}

		/// <summary>
		/// Returns 0 when kernel32 lacks WTSGetActiveConsoleSessionId, so the sync then treats
		/// session 0 as the console and skips it.
		/// </summary>
		private static uint SafeWTSGetActiveConsoleSessionId()
		{
			uint sessionId = 0;
			try
			{
				sessionId = Kernel32.WTSGetActiveConsoleSessionId();
			}
			catch (EntryPointNotFoundException)
			{
			}
			return sessionId;
		}
	}
}
