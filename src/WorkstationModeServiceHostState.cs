/*
 * A service plugin that reports whether the server-mode host responds, asking the controller
 * stored by Initialize. Initialize must run before IsServerResponsive is read, and Start and Stop
 * do nothing.
 */
using System;
using Sage.ServiceHost;
using Sage.Messaging;

namespace Sage.Messaging.Service
{
	internal sealed class WorkstationModeServiceHostState : MarshalByRefObject, IServiceHostState, IServicePlugin
	{

		public WorkstationModeServiceHostState()
		{
		}

		/// <summary>
		/// A null lease keeps this remoted object alive for its application domain's lifetime
		/// instead of expiring.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public bool IsServerResponsive
		{
			get
			{
				return this._serviceHostController.IsServerModeHostResponsive;
			}
		}

		void IServicePlugin.Initialize(IServiceHostController serviceHostController, OperatingMode pluginOperatingMode)
		{
			this._serviceHostController = serviceHostController;
		}

		void IServicePlugin.Start()
		{
		}

		void IServicePlugin.Stop()
		{
		}

		private IServiceHostController _serviceHostController;
	}
}
