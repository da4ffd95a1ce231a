// Stand-in for the C++/CLI runtime support that every mixed module carries (its start, stop, exit lists
// and module lock): the Module1 members and the types beside them that Module1 calls, compiled into the module.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using b;

namespace b
{
    // Each a native slot of 8 bytes holding a GCHandle (a root).
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct y { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct z { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct aa { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ab { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ac { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ad { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ae { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct af { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ag { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ah { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ai { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct aj { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ak { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct al { }
    // The error message of a LanguageSupport.
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct az { }
}

/// <summary>The module's start; its first 8 bytes are its error-message root.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct LanguageSupport { }

internal struct _EXCEPTION_POINTERS { }

internal class ThisModule { }

internal static class Progress
{
    internal enum State { NotStarted, Started, Completed }
}

internal enum __enative_startup_state { uninitialized, initializing, initialized }

internal class ModuleLoadException : Exception
{
    internal ModuleLoadException(string message) : base(message) { }

    internal ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
}

internal class ModuleLoadExceptionHandlerException : ModuleLoadException
{
    internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
        : base(message, innerException)
    {
        NestedException = nestedException;
    }

    internal Exception NestedException { get; }
}

/// <summary>Calls the handlers it is given, last added first, when the process exits.</summary>
internal sealed class ModuleUninitializer
{
    internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

    private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

    private ModuleUninitializer()
    {
        AppDomain.CurrentDomain.ProcessExit += Uninitialize;
        AppDomain.CurrentDomain.DomainUnload += Uninitialize;
    }

    internal void AddHandler(EventHandler handler)
    {
        lock (handlers)
        {
            handlers.Push(handler);
        }
    }

    private void Uninitialize(object source, EventArgs arguments)
    {
        lock (handlers)
        {
            while (handlers.Count > 0)
            {
                handlers.Pop()(source, arguments);
            }
        }
    }
}

internal partial class Module1
{
    // uint.MaxValue: no DllMain call is in progress.
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;
    // Per-process and native start done; module initialized.
    internal static bool jw;
    internal static bool jz;
    internal static bool jy;
    // The count of loaded domains.
    internal static int ka;
    // The native C runtime was started by this module, so _cexit runs at exit.
    internal static bool kd;
    // The process exit list: size, and begin and end, stored encoded.
    internal static ulong kk;
    internal static unsafe delegate*<void>* kl;
    internal static unsafe delegate*<void>* km;

    // The module has per-process start work.
    internal static bool pa()
    {
        return true;
    }

    // The module has native start work.
    internal static bool pb()
    {
        return true;
    }

    // The default domain's start.
    internal static void pe()
    {
        if (pb() && !jz)
        {
            nativeState = Progress.State.Started;
            __native_startup_state = __enative_startup_state.initializing;
            __security_init_cookie();
            __native_startup_state = __enative_startup_state.initialized;
            kd = true;
            jz = true;
            nativeState = Progress.State.Completed;
        }
        if (pa() && !jw)
        {
            perProcessState = Progress.State.Started;
            _initatexit_m();
            jw = true;
            perProcessState = Progress.State.Completed;
        }
    }

    // The stages of the module's start.
    internal static unsafe void ps(LanguageSupport* languageSupport)
    {
        moduleEntered = 1;
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (NeedsNativeInitialization())
        {
            InitializeDefaultDomain(languageSupport);
        }
        SetErrorMessage((az*)languageSupport, "The C++ module failed to load during appdomain initialization.\n");
        perAppDomainState = Progress.State.Started;
        _initatexit_app_domain();
        perAppDomainState = Progress.State.Completed;
        InitializeUninitializer(languageSupport);
        jy = true;
    }

    // The default domain's stop, when the last domain goes.
    internal static unsafe void pv()
    {
        if (jw || jz)
        {
            NativeExitCallback(null);
        }
    }

    internal static unsafe void qh(object value)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    internal static object qi()
    {
        return GetLockHandle() is GCHandle handle ? handle.Target : null;
    }

    internal static unsafe void qj()
    {
        ((GCHandle)GetLockHandle()).Free();
        lockHandle = null;
    }

    internal static unsafe void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
    }

    internal static unsafe void _exit_callback()
    {
        RunExitList(ref kl, ref km, ref kk);
    }

    // Runs an exit list, last entry first, then frees it and clears its pointers and size.
    private static unsafe void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end, ref ulong size)
    {
        if (begin == null)
        {
            return;
        }
        delegate*<void>* first = (delegate*<void>*)DecodePointer(begin);
        for (delegate*<void>* entry = (delegate*<void>*)DecodePointer(end); entry > first;)
        {
            ((delegate*<void>)DecodePointer(*--entry))();
        }
        Marshal.FreeHGlobal((IntPtr)first);
        begin = null;
        end = null;
        size = 0;
    }
}
