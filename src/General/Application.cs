using System;
using System.Collections.Generic;
using System.Threading;
using Welremex;
using Welremex.Threading;

namespace General
{
    /// <summary>
    /// Quitting. Kill runs the quit hooks once, lowest priority first (same priority: in the order added); before the
    /// hooks of a higher priority, and at the end, it waits for the async quit work started so far.
    /// </summary>
    public static class Application
    {
        private struct QuitHook
        {
            public int priority;
            public Action action;
            public string description;
        }

        private static readonly List<QuitHook> quitHooks = new List<QuitHook>();

        private static readonly object asyncQuitsLock = new object();

        private static int asyncQuitsRunning;

        private static volatile bool isQuitQueued;

        private static volatile bool isQuiting;

        /// <summary>
        /// Set by QueueKill: the main loop should Kill and quit.
        /// </summary>
        public static bool IsQuitQueued { get { return isQuitQueued; } }

        /// <summary>
        /// Set once Kill starts: threads should stop.
        /// </summary>
        public static bool IsQuiting { get { return isQuiting; } }

        public static bool IsAlive { get { return !isQuiting; } }

        public static void OnQuit(int priority, Action action, string description)
        {
            lock (quitHooks)
            {
                int index = quitHooks.Count;
                while (index > 0 && quitHooks[index - 1].priority > priority)
                {
                    index--;
                }
                quitHooks.Insert(index, new QuitHook { priority = priority, action = action, description = description });
            }
        }

        public static void QueueKill()
        {
            isQuitQueued = true;
        }

        public static void Kill()
        {
            if (isQuiting)
            {
                return;
            }
            isQuiting = true;
            QuitHook[] hooks;
            lock (quitHooks)
            {
                hooks = quitHooks.ToArray();
            }
            for (int i = 0; i < hooks.Length; i++)
            {
                if (i > 0 && hooks[i].priority != hooks[i - 1].priority)
                {
                    WaitForQuits();
                }
                Log.Write("Quitting: {0}", hooks[i].description);
                try
                {
                    hooks[i].action();
                }
                catch (Exception e)
                {
                    Log.WriteException("Exception in quit hook [{0}]:", e, hooks[i].description);
                }
            }
            WaitForQuits();
        }

        /// <summary>
        /// Runs the action on a worker thread; WaitForQuits (and so Kill) waits for it to complete.
        /// </summary>
        public static void StartAsyncQuitToComplete(Action action)
        {
            lock (asyncQuitsLock)
            {
                asyncQuitsRunning++;
            }
            ThreadManager.QueueUserWorkItem(delegate
            {
                try
                {
                    action();
                }
                finally
                {
                    lock (asyncQuitsLock)
                    {
                        asyncQuitsRunning--;
                        Monitor.PulseAll(asyncQuitsLock);
                    }
                }
            });
        }

        /// <summary>
        /// Waits until no action given to StartAsyncQuitToComplete is still running.
        /// </summary>
        public static void WaitForQuits()
        {
            lock (asyncQuitsLock)
            {
                while (asyncQuitsRunning > 0)
                {
                    Monitor.Wait(asyncQuitsLock);
                }
            }
        }
    }
}
