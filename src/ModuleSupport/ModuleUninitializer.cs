/*
 * Keeps one shared stack of cleanup handlers and runs them when the application domain unloads or
 * the process exits. Callers register handlers through AddHandler on the single
 * _ModuleUninitializer instance, which prepares each handler and pushes it under the shared lock.
 * The private constructor subscribes SingletonDomainUnload to both DomainUnload and ProcessExit.
 * That method walks the stack under the same lock and invokes the most recently added handler
 * first, because a Stack enumerates from its top.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace ModuleSupport
{
    internal class ModuleUninitializer : Stack
    {
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // Preparing the delegate at registration lets it run inside the constrained region
                // that SingletonDomainUnload sets up.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new object();
            // The type initializer runs once per domain, so the lock and the singleton both exist
            // before any caller reaches AddHandler.
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            IEnumerator enumerator;
            IDisposable disposable;
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                enumerator = GetEnumerator();
                try
                {
                    // Handlers are never popped, so the stack keeps them after the walk. An
                    // exception from one handler skips the rest, and the finally blocks still
                    // dispose the enumerator and release the lock.
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current).Invoke(source, arguments);
                    }
                }
                finally
                {
                    disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}
