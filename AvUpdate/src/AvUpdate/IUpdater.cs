/*
 * Defines the contract for a database updater that can run in the caller's thread or in the
 * background and reports progress and completion through events. It also declares a progress
 * callback type and P/Invoke bindings to the native avupdate.dll.
 */
using System;

namespace AvUpdate
{
    public delegate int ProgressDelegate(string fileName, int percent);

    public interface IUpdater
    {
        event EventHandler<UpdateFinishedEventArgs> UpdateFinished;
        event EventHandler<UpdateProgressEventArgs> UpdateProgress;

        AvSrvEngine.UpdateResult UpdateDatabase(bool force);
        bool IsUpdateAvailable();
        void UpdateDatabaseAsync(bool force);
        DateTime LastUpdateTime { get; }
    }

    static class NativeMethods
    {
        /// <summary>
        /// Both imports use Cdecl to match the native exports. A delegate passed to SetCallback
        /// must stay referenced while native code may call it, or the garbage collector can collect
        /// it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("avupdate.dll", EntryPoint = "update", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int Update(int checkOnly);

        [System.Runtime.InteropServices.DllImport("avupdate.dll", EntryPoint = "set_callback", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void SetCallback(ProgressDelegate pd);
    }
}
