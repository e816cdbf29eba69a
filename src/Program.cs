/*
 * Hosts a single-instance push UI process. It loads a native library from the Program Files (x86)
 * folder and checks that UpdateProcess.dll next to the executable is already loaded in the
 * AppDomain; a missing library or module ends in a thrown SystemException. For non-guest users it
 * takes two named mutexes and opens a log. Then, depending on the arguments, it either publishes a
 * PushAppController over an IPC remoting channel and keeps it alive while pings keep arriving, or
 * starts the update manager executable. A finally block unregisters any channel that was created.
 */
using App.Startup;
using Torlalor.UpdateLib;
using Torlalor.UpdateManager.PushApp.PushForms;
using Torlalor.UpdateManager.Remoting;
using Torlalor.UpdateManager.Unmanaged;
using Torlalor.UpdateManager.Utilities;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace Torlalor.UpdateManager.PushApp
{
    static class Program
    {
        /// <summary>
        /// Set only by CreateRemotingChannel and cleared in Main's finally block, so the cleanup
        /// can tell whether a channel exists to unregister.
        /// </summary>
        private static IpcChannel ipcChannel;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                bool isPushStarted = false;
                IntPtr handle = IntPtr.Zero;
                string moduleToLoad = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "UpdateProcess.dll");
                // The library is only loaded when the file exists; otherwise the handle stays zero
                // and the outer else logs 3004 and throws.
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Com.Ghost.Process", "UpdateProcess64.dll")))
                {
                    handle = DllImports.LoadLibrary(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Com.Ghost.Process", "UpdateProcess64.dll"));
                }
                if (IntPtr.Zero != handle)
                {
                    // Both checks must pass before DllImports.Start runs: a non-zero handle from
                    // the native load and a matching managed module found by
                    // IsUpdateProcessLoaded.
                    if (IsUpdateProcessLoaded(moduleToLoad))
                    {
                        DllImports.Start(moduleToLoad);
                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("3005") + moduleToLoad);

                    }
                    else
                    {
                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("3004") + moduleToLoad);
                        // Throwing here still runs the finally block, but ipcChannel is still null
                        // at this point, so nothing is unregistered.
                        throw new SystemException();
                    }



                    WindowsPrincipal currentPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                    // Guest accounts are logged with 3003 and return without taking either mutex.
                    if (currentPrincipal.IsInRole(WindowsBuiltInRole.Guest)
                        == false)
                    {
                        {
                            // isPushStarted is true only when this call created the push mutex. A
                            // second copy of the app gets false and falls through to the finally
                            // block without logging anything.
                            using (Mutex psMutex = new Mutex(true, UpdateManagerConstants.PushMutexName, out isPushStarted))
                            {
                                if (true == isPushStarted)
                                {
                                    bool isUpdateManagerMutexCreated = false;
                                    // The update manager mutex is held for the rest of the run. If
                                    // another process already owns it, the run logs 1050 and
                                    // returns.
                                    using (new Mutex(true, UpdateManagerConstants.UpdateManagerMutexString, out isUpdateManagerMutexCreated))
                                    {
                                        if (false == isUpdateManagerMutexCreated)
                                        {
                                            Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("1050"));
                                            return;
                                        }
                                        Logger.DefaultInstance.OpenLogger("PUSH.LOG");
                                        // After this, paths resolved against the working directory
                                        // point at the executable's folder, including the update
                                        // manager file name started in the else branch.
                                        Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("3001"));
                                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("3002") + Directory.GetCurrentDirectory());

                                        // Only exactly one argument equal to PushAppArguments
                                        // selects the UI host mode. No arguments or several
                                        // arguments start the update manager instead.
                                        if ((args.Length == 1) && (args[0] == UpdateManagerConstants.PushAppArguments))
                                        {
                                            Application.EnableVisualStyles();
                                            Application.SetCompatibleTextRenderingDefault(false);
                                            Bootstrapper.Prepare();
                                            // The same event is passed to the controller, so the
                                            // controller can end a wait early instead of letting
                                            // it time out after five minutes.
                                            ManualResetEvent terminateEvent = new ManualResetEvent(false);
                                            PushAppController pushAppController = new PushAppController(terminateEvent);
                                            // If channel registration or object publishing fails,
                                            // the watchdog loop is skipped and the process goes
                                            // straight to closing the log.
                                            if (CreateRemotingChannel(pushAppController))
                                            {
                                                bool isExit = false;
                                                do
                                                {
                                                    // Each pass waits up to five minutes. If a ping
                                                    // arrived during the window, the flag is cleared and
                                                    // the loop runs again. If no ping arrived, the push
                                                    // UI is told to exit and the loop ends. For example,
                                                    // a ping at minute three keeps the host alive, but a
                                                    // following five-minute window with no ping ends it.
                                                    terminateEvent.WaitOne(TimeSpan.FromMinutes(5), false);
                                                    if (true == pushAppController.PingReceived)
                                                    {
                                                        isExit = false;
                                                        pushAppController.PingReceived = false;
                                                    }
                                                    else
                                                    {
                                                        isExit = true;
                                                        pushAppController.ExitPushUI();
                                                    }
                                                }
                                                while (false == isExit);
                                            }
                                        }
                                        else
                                        {
                                            // The using block only disposes the Process object; it
                                            // does not wait for the started process to finish.
                                            using (Process.Start(new ProcessStartInfo(UpdateManagerConstants.UpdateManagerFileName)))
                                            { }
                                        }
                                        Logger.DefaultInstance.TryLog(typeof(Program).ToString(), LogMessages.GetLogMessage("3010"));
                                        Logger.DefaultInstance.CloseLogger();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("3003"));
                        return;
                    }
                }
                else
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("3004") + moduleToLoad);
                    throw new SystemException();
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns and thrown exceptions. An
                // unregister failure is logged with 3007 and not rethrown.
                if (null != ipcChannel)
                {
                    try
                    {
                        ChannelServices.UnregisterChannel(ipcChannel);
                        ipcChannel = null;
                    }
                    catch (Exception ex)
                    {
                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("3007") + ex);
                    }
                }
            }

        }
        /// <summary>
        /// Works in two steps: it registers an IPC channel, then publishes the controller under
        /// PushUIName. It returns true only when both steps succeed, and every failure is logged
        /// rather than thrown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool CreateRemotingChannel(PushAppController obj)
        {
            bool isSuccess = false;
            try
            {
                IDictionary properties = new Hashtable { [UpdateManagerConstants.PropertyKeyPortName] = RemotingConstants.PushUIAppChannelName, [UpdateManagerConstants.PropertyKeyChannelName] = RemotingConstants.PushUIAppPortName, [UpdateManagerConstants.PropertyKeyUseSecureChannels] = RemotingConstants.UseSecureChannels, [UpdateManagerConstants.PropertyKeyProtectionLevel] = RemotingConstants.ProtectionLevel, [UpdateManagerConstants.PropertyKeyExclusiveAddressUse] = false };
                // Translating the Authenticated Users SID gives the account name as the system
                // spells it. That name becomes the channel's authorized group.
                NTAccount ntAccount = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null).Translate(typeof(NTAccount)) as NTAccount;
                properties[UpdateManagerConstants.PropertyKeyAuthorizedGroup] = ntAccount.Value;
                BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
                // TypeFilterLevel.Low limits which types the binary formatter will deserialize for
                // calls coming in on this channel.
                provider.TypeFilterLevel = TypeFilterLevel.Low;
                // The field is assigned before registration. If RegisterChannel then throws,
                // Main's finally block still tries to unregister this channel and logs the
                // failure.
                ipcChannel = new IpcChannel(properties, null, provider);
                ChannelServices.RegisterChannel(ipcChannel, false);
                isSuccess = true;
            }
            catch (Exception ex)
            {
                Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("3005"));
                Logger.DefaultInstance.TryLog(null, ex);
                isSuccess = false;
            }
            if (isSuccess)
            {
                try
                {
                    // Marshal is attempted only after registration succeeded. Remoting and
                    // security exceptions are logged under separate codes, and both make the
                    // method return false.
                    RemotingServices.Marshal(obj, RemotingConstants.PushUIName);
                }
                catch (RemotingException ex)
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("3006"));
                    Logger.DefaultInstance.TryLog(null, ex);
                    isSuccess = false;
                }
                catch (SecurityException ex)
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("3009"));
                    Logger.DefaultInstance.TryLog(null, ex);
                    isSuccess = false;
                }
            }
            return isSuccess;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsUpdateProcessLoaded(string moduleToLoad)
        {
            bool isUpdateProcessLoaded = false;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                string assemblyLocation = assembly.Location.ToLower();
                // The existence check runs once per assembly. If the module file is missing, no
                // assembly can match and the method returns false.
                if (File.Exists(moduleToLoad))
                {
                    string moduleToLoadFileName = Path.GetFileName(moduleToLoad);
                    if (assemblyLocation.Contains(moduleToLoadFileName.ToLower()))
                    {
                        if (assemblyLocation.Contains(UpdateManagerConstants.SettingsFolder.ToLower()) || (assemblyLocation.Contains(moduleToLoad.ToLower())))
                        {
                            isUpdateProcessLoaded = true;
                            break;
                        }
                    }
                }
            }
            return isUpdateProcessLoaded;
        }
    }
}
