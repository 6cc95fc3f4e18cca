/*
 * Runs registered cleanup handlers when the current application domain unloads or the process
 * exits. The static constructor builds one instance, and that instance's constructor subscribes
 * SingletonDomainUnload to both AppDomain events. Callers register handlers on that instance
 * through AddHandler, which pushes them onto the underlying Stack. At unload the stack is walked
 * under the same lock, and every handler runs, the most recently added first. Both methods prepare
 * constrained execution regions, so their code and the handlers are compiled before teardown
 * begins.
 */
namespace CrtImplementationDetails {
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;
using System.Threading;

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        /// <summary>
        /// Serialization constructor that rebuilds the exception from SerializationInfo, as a
        /// [Serializable] exception type needs.
        /// </summary>
        protected OpenMPWithMultipleAppdomainsException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public OpenMPWithMultipleAppdomainsException()
        {
        }
    }
    //--------------------------------------------------------------------------
    internal class ModuleUninitializer : Stack
    {
        [SecurityCritical]
        static ModuleUninitializer()
        {
	        try {
                _ModuleUninitializer = new ModuleUninitializer();
	        }
	        catch (Exception e)
	        {
		        throw;
	        }
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool tookLock = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // The ref overload sets tookLock only once the lock is actually held, so the
                // finally block never calls Exit on a lock that was not taken.
                Monitor.Enter(s_Lock, ref tookLock);

                // Prepares the handler's target method now, so it does not need JIT compilation
                // inside the unload path.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (tookLock) Monitor.Exit(s_Lock);
            }
        }
        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(SingletonDomainUnload);
		    System.AppDomain.CurrentDomain.DomainUnload   += handler;
		    System.AppDomain.CurrentDomain.ProcessExit    += handler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool tookLock = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(s_Lock, ref tookLock);

                IEnumerator enumerator = GetEnumerator();
                // A Stack enumerator yields its top first, so handlers run in reverse order of
                // registration; an exception from one handler skips the rest.
                while (enumerator.MoveNext())
                    ((EventHandler)enumerator.Current)(source, arguments);
            }
            finally
            {
                if (tookLock) Monitor.Exit(s_Lock);
            }
        }

        /// <summary>
        /// Shared by AddHandler and SingletonDomainUnload, so a push cannot change the stack while
        /// it is being enumerated.
        /// </summary>
        static object s_Lock = new object();

        internal static ModuleUninitializer _ModuleUninitializer;
    }
}
