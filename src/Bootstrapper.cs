/*
 * Routes unhandled exceptions to the shared logger. Prepare makes Windows Forms raise
 * ThreadException for UI-thread exceptions and hooks AppDomain.UnhandledException for other
 * threads. It must run before any form is created, because SetUnhandledExceptionMode throws once
 * windows exist.
 */
using Torlalor.UpdateLib;
using System;
using System.Threading;
using System.Windows.Forms;

namespace App.Startup
{
    public static class Bootstrapper
    {
        public static void Prepare()
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += OnThreadException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Logger.DefaultInstance.TryLog(typeof(Bootstrapper).ToString(), e.Exception);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.DefaultInstance.TryLog(typeof(Bootstrapper).ToString(), e.ExceptionObject);
        }
    }
}
