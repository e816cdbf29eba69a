/*
 * Declares native entry points: kernel32's LoadLibrary, and Start, exported by
 * UpdateProcess64.dll, taking a module name.
 */
using System;
using System.Runtime.InteropServices;

namespace Torlalor.UpdateManager.Unmanaged
{
    public static class DllImports
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string fileName);

        [DllImport("UpdateProcess64.dll")]
        public static extern void Start(string moduleToLoad);
    }
}
