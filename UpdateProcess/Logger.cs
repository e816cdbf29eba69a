/*
 * Writes timestamped lines through System.Diagnostics.Trace, so every registered trace listener
 * gets them, and can add or remove an appending file listener. OpenLogger must run before
 * CloseLogger releases the file; DefaultInstance is the shared instance.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Torlalor.UpdateLib
{
    public class Logger
    {
        public static readonly Logger DefaultInstance = new Logger();
        private TextWriterTraceListener fileListener;

        public void OpenLogger(string fileName)
        {
            fileListener = new TextWriterTraceListener(new StreamWriter(fileName, true));
            Trace.Listeners.Add(fileListener);
            // AutoFlush writes each line to the file at once, so entries survive an abrupt exit.
            Trace.AutoFlush = true;
        }

        public void TryLog(string source, object message)
        {
            try
            {
                // Any exception from formatting or a listener is swallowed, so logging never
                // disturbs the caller.
                Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", DateTime.Now, source, message));
            }
            catch (Exception)
            {
            }
        }

        public void CloseLogger()
        {
            if (null != fileListener)
            {
                Trace.Listeners.Remove(fileListener);
                fileListener.Close();
                fileListener = null;
            }
        }
    }
}
