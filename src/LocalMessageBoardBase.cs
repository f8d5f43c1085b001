using System;
using System.IO;

using Sage.Diagnostics;
using Sage.LinkedSourceCodeFiles.LS1.ServiceHost;
using Sage.Messaging;

namespace Sage.Messaging.Service
{
	/// <summary>
	/// Summary description for LocalMessageBoardBase.
	/// </summary>
	internal abstract class LocalMessageBoardBase : MarshalByRefObject
	{
		/// <summary>
		/// .ctor
		/// </summary>
		public LocalMessageBoardBase( String catalogFolder )
		{
			// Only stored here. Whether the folder exists is first checked on the first read of
			// InternalMessageBoard.
			_catalogFolder = catalogFolder;
		}

		/// <summary>
		/// Makes the remoting object a singleton
		/// </summary>
		public override Object InitializeLifetimeService()
		{
			// a null lease means live forever
			return null;
		}


		#region implementation

		/// <summary>
		/// Gets the internal IMessageBoard
		/// </summary>
		protected IMessageBoard InternalMessageBoard
		{
			get
			{
				// create the message board, if required
				if( _messageBoard == null )
				{
					// if the catalogs exist, create the local message board from it
					if( Directory.Exists( _catalogFolder ) )
					{			
						// Loads every "*.dat" file in the folder, using the routing catalog key
						// from CryptoConstants.
						_messageBoard =  MessageBoardFactory.CreateMessageBoardFromCatalogFolder( _catalogFolder, "*.dat", CryptoConstants.Key );
					}
					else
					{
						// A missing folder is not an error: a warning is logged and the default
						// catalog is used instead.
						WarningTrace.WriteLine( this, "Could not find routing catalog '{0}', using default catalog.", _catalogFolder );

						// create the message board from the default catalog
						_messageBoard = MessageBoardFactory.CreateMessageBoardFromDefaultCatalogFile();
					}
				}

				// Built once per instance, on first use. Later reads return the same board, even
				// if the folder appears afterwards.
				return _messageBoard;
			}
		}
		#endregion

		private readonly String _catalogFolder;
		private IMessageBoard _messageBoard;
	}
}
