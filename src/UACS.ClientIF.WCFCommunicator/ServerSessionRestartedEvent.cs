/*
 * Carries the event data for ServerSessionRestarted; a handler that sets Cancel makes the restart
 * report SESSION_RESTART_FAILED.
 */
using System;

namespace Welbetor.IA.iPCS.UACS.ClientIF.WCFCommunicator
{
    /// <summary>
    /// ServerSessionRestartedイベント用のイベントデータです。
    /// </summary>
    public class ServerSessionRestartedEvent : EventArgs
    {
        public bool Cancel { get; set; }
    }
}
