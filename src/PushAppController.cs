/*
 * Remotable object through which another process sets a ping flag or ends the push UI. ExitPushUI
 * exits the message loops, then signals the event shared with its creator.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Torlalor.UpdateManager.PushApp.PushForms
{
    public class PushAppController : MarshalByRefObject
    {
        private readonly ManualResetEvent terminateEvent;

        public PushAppController(ManualResetEvent terminateEvent)
        {
            this.terminateEvent = terminateEvent;
        }

        public bool PingReceived { get; set; }

        public void ExitPushUI()
        {
            Application.Exit();
            terminateEvent.Set();
        }

        /// <summary>
        /// A null lease means the published object never expires while idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
