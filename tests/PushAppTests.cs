/*
 * Runs PushApp.exe under mono from the test output folder and checks three start-up paths. In the
 * first, push mode is reached over IPC remoting and shut down remotely. In the second, the program
 * starts without arguments. In the third, push mode is refused while the Update Manager mutex is
 * held. RunPushApp starts the process, runs a callback while it lives, then waits for it and
 * returns its standard output.
 */
using Torlalor.UpdateLib;
using Torlalor.UpdateManager.PushApp.PushForms;
using Torlalor.UpdateManager.Remoting;
using Torlalor.UpdateManager.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Xunit;

namespace Torlalor.UpdateManager.PushApp.Tests
{
    public class PushAppTests
    {
        /// <summary>
        /// The folder holding the assembly with PushAppController is used as the working directory
        /// and to build the expected paths.
        /// </summary>
        private static readonly string outputFolder = Path.GetDirectoryName(typeof(PushAppController).Assembly.Location);

        private static string RunPushApp(string arguments, Action whileRunning)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "PushApp.exe " + arguments)
            {
                WorkingDirectory = outputFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process pushApp = Process.Start(startInfo))
            {
                try
                {
                    whileRunning();
                }
                finally
                {
                    // Waits up to 30 seconds; a hung process is killed and reaped so the test does
                    // not block.
                    if (false == pushApp.WaitForExit(30000))
                    {
                        pushApp.Kill();
                        pushApp.WaitForExit();
                    }
                }
                // A non-zero exit code fails the test before any output is read.
                Assert.Equal(0, pushApp.ExitCode);
                return pushApp.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void PushModeAnswersThePingAndExitsOnExitPushUI()
        {
            string logFile = Path.Combine(outputFolder, "PUSH.LOG");
            // Deleted first so the log assertions see only this run's entries; File.Delete does
            // nothing when the file is absent.
            File.Delete(logFile);
            string output = RunPushApp(UpdateManagerConstants.PushAppArguments, () =>
            {
                IpcClientChannel clientChannel = new IpcClientChannel();
                ChannelServices.RegisterChannel(clientChannel, false);
                try
                {
                    // GetObject only builds a proxy; no connection is tried until a member is
                    // used.
                    PushAppController controller = (PushAppController)Activator.GetObject(typeof(PushAppController), "ipc://" + RemotingConstants.PushUIAppChannelName + "/" + RemotingConstants.PushUIName);
                    // The server may still be starting, so the set is retried 100 times, 200 ms
                    // apart (about 20 seconds). The filter lets the failure on attempt 100
                    // propagate.
                    for (int attempt = 0; ; attempt++)
                    {
                        try
                        {
                            controller.PingReceived = true;
                            break;
                        }
                        catch (RemotingException) when (attempt < 100)
                        {
                            Thread.Sleep(200);
                        }
                    }
                    try
                    {
                        controller.ExitPushUI();
                    }
                    catch (RemotingException)
                    {
                        // The push application may end before its reply is sent.
                    }
                }
                finally
                {
                    // Unregistered so this channel registration does not outlive the test.
                    ChannelServices.UnregisterChannel(clientChannel);
                }
            });
            // Expects the output to name UpdateProcess.dll in the output folder as the module
            // being started.
            Assert.Contains("UpdateProcess64: starting " + Path.Combine(outputFolder, "UpdateProcess.dll"), output);
            string log = File.ReadAllText(logFile);
            Assert.Contains(LogMessages.GetLogMessage("3001"), log);
            Assert.Contains(LogMessages.GetLogMessage("3010"), log);
        }

        [Fact]
        public void StartWithoutArgumentsLaunchesTheUpdateManager()
        {
            // An empty argument string takes the non-push path, and the empty callback just waits
            // for exit.
            string output = RunPushApp("", () => { });
            Assert.Contains("Update Manager started in " + outputFolder, output);
        }

        [Fact]
        public void PushModeIsRefusedWhileTheUpdateManagerRuns()
        {
            StringWriter trace = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            try
            {
                // This process owns the named mutex while PushApp's entry point runs in-process,
                // so its trace output is captured by the listener added above.
                using (new Mutex(true, UpdateManagerConstants.UpdateManagerMutexString))
                {
                    // Main takes a string array, so that array is wrapped in an object array for
                    // Invoke.
                    typeof(PushAppController).Assembly.EntryPoint.Invoke(null, new object[] { new[] { UpdateManagerConstants.PushAppArguments } });
                }
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            Assert.Contains(LogMessages.GetLogMessage("1050"), trace.ToString());
            Assert.DoesNotContain(LogMessages.GetLogMessage("3001"), trace.ToString());
        }
    }
}
