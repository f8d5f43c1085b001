namespace Sage.Messaging.Service
{
	/// <summary>
	/// This is the low level interface that that will do the low level logging control of the local
	/// terminal services process and manage the monitoring of those processes.
	/// </summary>
    internal interface IMonitorTerminalServices
    {
		/// <summary>
		/// Will start listening for local messages.
		/// </summary>
		void StartMonitoring();
		/// <summary>
		/// Will stop listening for local messages.
		/// </summary>
		void StopMonitoring();
    }
}
