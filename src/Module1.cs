/*
 * Lets native code use the PI AF SDK: it converts between a double count of seconds and AFTime or
 * DateTime ticks, parses and formats time text through caller-owned wide-char buffers, and checks
 * a PI point's pointsource attribute. Managed objects reach native structs as a GCHandle kept in
 * the struct's first 8 bytes, with Create, Set, Get, Free and Delete helpers for each held type.
 * Start-up code records an error message before each stage, so a failure is rethrown as
 * ModuleLoadException carrying that text. Unload and cleanup decrement a shared counter and run
 * exit callbacks. Create must come before Set or Get, and Free zeroes the slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using b;

internal partial class Module1
{
    /// <summary>
    /// Progress of one start-up stage; ResetVtablesState puts it back to NotStarted.
    /// FixedAddressValueType keeps the field at one address for its whole lifetime, so native code
    /// can hold a pointer to it.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State vtablesState;
    /// <summary>
    /// Cleared to false by ResetIsDefaultDomain.
    /// </summary>
    [FixedAddressValueType]
    internal static bool isDefaultDomain;
    /// <summary>
    /// Stage progress that ResetNativeState returns to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State nativeState;
    /// <summary>
    /// Stage progress that ResetPerProcessState returns to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State perProcessState;
    /// <summary>
    /// Set to 1 by the first OnDomainUnload that gets past its guard. Interlocked.Exchange returns
    /// the old 0 only once, so later unload events skip the exit work until ResetExitHandled clears
    /// the field.
    /// </summary>
    [FixedAddressValueType]
    internal static int exitHandled;
    /// <summary>
    /// Must be nonzero for OnDomainUnload to do any work; ResetModuleEntered sets it to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int moduleEntered;
    /// <summary>
    /// Stage progress that ResetPerAppDomainState returns to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State perAppDomainState;
    /// <summary>
    /// Capacity of the app-domain exit list in entries. _initatexit_app_domain sets it to 32 for a
    /// 256-byte block, which is 32 eight-byte function pointers in a 64-bit process.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;
    /// <summary>
    /// Start of the app-domain exit list, stored in EncodePointer form rather than as a raw
    /// address.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;
    /// <summary>
    /// End of the used part of the exit list. It is set equal to the start when the list is
    /// created, so the list begins empty.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;
    /// <summary>
    /// Nesting count for AcquireLock and ReleaseLock; ReleaseLock calls qj when the count drops
    /// back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockCount;
    /// <summary>
    /// Raw GCHandle value for the lock object. When it is null, GetLockHandle returns null instead
    /// of a boxed GCHandle. SetLockObject nulls it before calling qh.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* lockHandle;

    /// <summary>
    /// Reverses EncodePointer and gives back the address that was encoded in this process.
    /// </summary>
    [DllImport("KERNEL32.dll")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* DecodePointer(void* Ptr);

    /// <summary>
    /// Scrambles a pointer with a per-process value. _initatexit_m and _initatexit_app_domain store
    /// the exit-list start only in this encoded form.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DllImport("KERNEL32.dll")]
    public static extern unsafe void* EncodePointer(void* Ptr);

    /// <summary>
    /// ParseTime and FormatTime call this with 8064 before the AFTime work and again with the value
    /// it returned, so the earlier setting is put back on both the normal path and the exception
    /// path.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern int SetControlWord(int p0);

    /// <summary>
    /// Native allocation entry point; delete below is its release counterpart.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern unsafe void* @new(ulong p0);

    /// <summary>
    /// Copies the null-terminated wide string p2 into p0, whose capacity is p1 characters.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe int wcscpy_s(char* p0, ulong p1, char* p2);

    /// <summary>
    /// Appends p2 to the string in p0, keeping the total within p1 characters.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int wcscat_s(char* p0, ulong p1, char* p2);

    /// <summary>
    /// Returns the length of the leading run of p0 made only of characters that appear in p1.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe ulong wcsspn(char* p0, char* p1);

    /// <summary>
    /// Releases native memory. Each Delete*Root helper calls it on the root only when bit 0 of its
    /// flags is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0);

    /// <summary>
    /// Length of p0 in characters, capped at p1 when no terminator is found earlier.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern unsafe ulong wcsnlen(char* p0, ulong p1);

    /// <summary>
    /// Compares at most p2 characters of two wide strings, ignoring case.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe int _wcsnicmp(char* p0, char* p1, ulong p2);

    /// <summary>
    /// Parses a leading decimal integer from a wide string.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe int _wtoi(char* p0);

    /// <summary>
    /// Copies at most p3 characters of p2 into p0, whose capacity is p1.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int wcsncpy_s(char* p0, ulong p1, char* p2, ulong p3);

    /// <summary>
    /// Case-insensitive wide-string comparison that returns a negative, zero or positive value;
    /// CompareNoCase forwards to it.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe int _wcsicmp(char* p0, char* p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern unsafe void* _getFiberPtrId();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern void _amsg_exit(int p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern void __security_init_cookie();

    /// <summary>
    /// Win32 Sleep: suspends the calling thread for p0 milliseconds.
    /// </summary>
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    /// <summary>
    /// Runs C runtime exit work without ending the process; NativeExitCallback calls it only when
    /// kd is set.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal static extern void _cexit();

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// Turns DateTime ticks into seconds counted from tick 618199776000000000, keeping the
    /// fractional part from the tick remainder. For example, ticks equal to that base give 0.0, and
    /// base plus 25,000,000 gives 2.5. A result whose whole part reaches 64381392000 is moved back
    /// by 86400.0. A result whose whole part reaches 190609200000 is moved back by 172800.0
    /// instead. The larger threshold is tested first, so only one shift applies.
    /// </summary>
    internal static double TicksToSeconds(long ticks)
    {
        // Ticks before the base give a negative result. The cast below truncates toward zero, so
        // -0.5 seconds counts as 0 in the threshold tests.
        double seconds = (double)(ticks - 618199776000000000L) / TimeSpan.TicksPerSecond;
        long wholeSeconds = (long)seconds;
        if (wholeSeconds >= 190609200000L)
        {
            seconds -= 172800.0;
        }
        else if (wholeSeconds >= 64381392000L)
        {
            seconds -= 86400.0;
        }
        return seconds;
    }

    /// <summary>
    /// Picks which DateTime view of the AFTime feeds TicksToSeconds. Any nonzero gmt uses UTC ticks
    /// and zero uses local ticks, so the same instant gives results that differ by the local
    /// offset.
    /// </summary>
    internal static double AFTimeToSeconds(AFTime afTime, int gmt)
    {
        long ticks;
        if (gmt != 0)
        {
            ticks = afTime.UtcTime.Ticks;
        }
        else
        {
            ticks = afTime.LocalTime.Ticks;
        }
        return TicksToSeconds(ticks);
    }

    /// <summary>
    /// Reverses the TicksToSeconds shift. Each threshold here is lower by the amount added
    /// (190609027200 = 190609200000 - 172800, and 64381305600 = 64381392000 - 86400), because the
    /// test runs on seconds that were already shifted. A nonzero gmt builds a UTC DateTime and zero
    /// builds a local one.
    /// </summary>
    internal static AFTime SecondsToAFTime(double time, int gmt)
    {
        DateTimeKind dateTimeKind = (gmt != 0) ? DateTimeKind.Utc : DateTimeKind.Local;
        double corrected = time;
        long wholeSeconds = (long)time;
        if (wholeSeconds >= 190609027200L)
        {
            corrected = time + 172800.0;
        }
        else if (wholeSeconds >= 64381305600L)
        {
            corrected = time + 86400.0;
        }
        // Subtracting the negated product equals adding the truncated tick count; for example,
        // corrected 1.5 gives base + 15,000,000 ticks. Negative seconds give dates before the
        // base. A tick count outside the DateTime range makes the constructor throw
        // ArgumentOutOfRangeException.
        DateTime value = new DateTime(618199776000000000L - (long)(corrected * -TimeSpan.TicksPerSecond), dateTimeKind);
        return new AFTime(value);
    }

    internal static int IsInterfacePoint(PIPoint piPoint)
    {
        // Loads only pointsource, reads it and unloads it again. Exceptions from these calls pass
        // straight to the caller.
        piPoint.LoadAttributes(new string[1] { "pointsource" });
        object attribute = piPoint.GetAttribute("pointsource");
        piPoint.UnloadAttributes(new string[1] { "pointsource" });
        // Returns 1 only for a non-null attribute whose text is exactly SAS/ACCESS. string.Equals
        // here is ordinal and case-sensitive, so sas/access or a trailing space gives 0.
        if (attribute != null && attribute.ToString().Equals("SAS/ACCESS"))
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Treats both untyped pointers as null-terminated wide strings. The sign of the result orders
    /// them ignoring case; for example, abc against ABD is negative.
    /// </summary>
    internal static unsafe int CompareNoCase(void* ptr1, void* ptr2)
    {
        return _wcsicmp((char*)ptr1, (char*)ptr2);
    }

    /// <summary>
    /// Frees the GCHandle held in the root through FreeStringArrayRoot, then releases the root's
    /// own memory with delete only when bit 0 of flags is set. Flags 0 therefore frees the handle
    /// but leaves the struct allocated. The root pointer is returned in both cases.
    /// </summary>
    internal static unsafe void* DeleteStringArrayRoot(y* root, uint flags)
    {
        FreeStringArrayRoot(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same free-then-optional-delete pattern, for the PIPointList root.
    /// </summary>
    internal static unsafe void* DeletePointListRoot(z* root, uint flags)
    {
        FreePointListRoot(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same pattern, for the point-enumerator root.
    /// </summary>
    internal static unsafe void* DeletePointEnumeratorRoot(aa* root, uint flags)
    {
        FreePointEnumeratorRoot(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same pattern, for the first boxed-value root.
    /// </summary>
    internal static unsafe void* DeleteBoxedRoot1(ab* root, uint flags)
    {
        FreeBoxedRoot1(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same pattern, for the single PIPoint root.
    /// </summary>
    internal static unsafe void* DeletePointRoot(ac* root, uint flags)
    {
        FreePointRoot(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same pattern, for the List&lt;AFValues&gt; root.
    /// </summary>
    internal static unsafe void* DeleteValuesListRoot(ad* root, uint flags)
    {
        FreeValuesListRoot(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same pattern, for the second boxed-value root.
    /// </summary>
    internal static unsafe void* DeleteBoxedRoot2(ae* root, uint flags)
    {
        FreeBoxedRoot2(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same pattern, for the AFValues root.
    /// </summary>
    internal static unsafe void* DeleteValuesRoot(af* root, uint flags)
    {
        FreeValuesRoot(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same pattern, for the third boxed-value root.
    /// </summary>
    internal static unsafe void* DeleteBoxedRoot3(ag* root, uint flags)
    {
        FreeBoxedRoot3(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same pattern, for the summaries-list root.
    /// </summary>
    internal static unsafe void* DeleteSummariesRoot(ah* root, uint flags)
    {
        FreeSummariesRoot(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same pattern, for the fourth boxed-value root.
    /// </summary>
    internal static unsafe void* DeleteBoxedRoot4(ai* root, uint flags)
    {
        FreeBoxedRoot4(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same pattern, for the PIServer root.
    /// </summary>
    internal static unsafe void* DeleteServerRoot(aj* root, uint flags)
    {
        FreeServerRoot(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same pattern, for the string dictionary root.
    /// </summary>
    internal static unsafe void* DeleteDictionaryRoot(ak* root, uint flags)
    {
        FreeDictionaryRoot(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Same pattern, for the fifth boxed-value root.
    /// </summary>
    internal static unsafe void* DeleteBoxedRoot5(al* root, uint flags)
    {
        FreeBoxedRoot5(root);
        if ((flags & 1) != 0)
        {
            delete(root);
        }
        return root;
    }

    /// <summary>
    /// Parses time text with AFTime and returns it as seconds, by passing the local ticks to
    /// TicksToSeconds. A null or empty string is not parsed and becomes new AFTime(0.001). On any
    /// exception the result is -1.0, and the exception and err are handed to kt.
    /// </summary>
    internal static unsafe double ParseTime(char* time, char* err)
    {
        int controlWord = 0;
        // Clearing err first lets the caller read an empty err as success, because only the
        // failure path passes err on.
        if (err != null)
        {
            *err = '\0';
        }
        try
        {
            // The control word is changed only around the AFTime construction and is restored
            // before LocalTime and TicksToSeconds run.
            controlWord = SetControlWord(8064);
            AFTime afTime = ((time != null && *time != 0) ? new AFTime(new string(time)) : new AFTime(0.001));
            SetControlWord(controlWord);
            // LocalTime is used whatever zone the text names, so the seconds are on the local
            // scale that SecondsToAFTime reads back with gmt 0.
            DateTime localTime = afTime.LocalTime;
            return TicksToSeconds(localTime.Ticks);
        }
        catch (Exception exception)
        {
            // controlWord is still 0 if SetControlWord itself threw, so the restore then writes 0.
            SetControlWord(controlWord);
            kt(exception, err);
            // -1.0 is the value that signals failure to the caller.
            return -1.0;
        }
    }

    /// <summary>
    /// Formats seconds as AFTime text into buffer and returns buffer; its capacity, bufferL, is
    /// passed on to ks. Returns null after an exception. Negative input is formatted as a duration.
    /// Zero or positive input is formatted as a local date, using the same reverse shift as
    /// SecondsToAFTime.
    /// </summary>
    internal static unsafe char* FormatTime(double time, char* buffer, int bufferL, char* err)
    {
        int controlWord = 0;
        if (err != null)
        {
            *err = '\0';
        }
        try
        {
            controlWord = SetControlWord(8064);
            string text;
            if (time < 0.0)
            {
                // Only whole seconds survive because (int) truncates, so -90.7 becomes a 90-second
                // TimeSpan. The int is multiplied by the long TicksPerSecond, so the product is
                // computed in long.
                TimeSpan duration = new TimeSpan((int)(0.0 - time) * TimeSpan.TicksPerSecond);
                text = new AFTimeSpan(duration).ToString();
            }
            else
            {
                // Repeats SecondsToAFTime with gmt 0, thresholds included, but builds the DateTime
                // inline.
                double corrected = time;
                long wholeSeconds = (long)time;
                if (wholeSeconds >= 190609027200L)
                {
                    corrected = time + 172800.0;
                }
                else if (wholeSeconds >= 64381305600L)
                {
                    corrected = time + 86400.0;
                }
                DateTime dateTime = new DateTime(618199776000000000L - (long)(corrected * -TimeSpan.TicksPerSecond), DateTimeKind.Local);
                text = new AFTime(dateTime).ToString();
            }
            // ks writes the text into buffer before the control word is restored. An exception
            // from ks therefore also goes through the catch below and its restore.
            ks(text, buffer, bufferL);
            SetControlWord(controlWord);
            return buffer;
        }
        catch (Exception exception)
        {
            SetControlWord(controlWord);
            kt(exception, err);
            // A null return tells the caller to read err.
            return null;
        }
    }

    /// <summary>
    /// Sets the application identity string of the PI client through a new PISystems instance.
    /// </summary>
    internal static void RegisterApplicationIdentity()
    {
        new PISystems().SetApplicationIdentity("YOUR-APPLICATION-ID");
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe y* CreateStringArrayRoot(y* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    /// <summary>
    /// Same as above, but the new handle already targets value, and the array stays reachable by
    /// the GC while the handle is held.
    /// </summary>
    internal static unsafe y* CreateStringArrayRoot(y* root, string[] value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe y* CreateStringArrayRoot(y* root, y* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeStringArrayRoot(y* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe y* SetStringArrayRoot(y* root, string[] value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe string[] GetStringArrayRoot(y* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (string[])((GCHandle)intPtr).Target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe aj* CreateServerRoot(aj* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    internal static unsafe aj* CreateServerRoot(aj* root, PIServer value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe aj* CreateServerRoot(aj* root, aj* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeServerRoot(aj* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe aj* SetServerRoot(aj* root, PIServer value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe PIServer GetServerRoot(aj* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (PIServer)((GCHandle)intPtr).Target;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe z* CreatePointListRoot(z* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    internal static unsafe z* CreatePointListRoot(z* root, PIPointList value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe z* CreatePointListRoot(z* root, z* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreePointListRoot(z* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe z* SetPointListRoot(z* root, PIPointList value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe PIPointList GetPointListRoot(z* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (PIPointList)((GCHandle)intPtr).Target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe aa* CreatePointEnumeratorRoot(aa* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    internal static unsafe aa* CreatePointEnumeratorRoot(aa* root, IEnumerator<PIPoint> value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe aa* CreatePointEnumeratorRoot(aa* root, aa* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreePointEnumeratorRoot(aa* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe aa* SetPointEnumeratorRoot(aa* root, IEnumerator<PIPoint> value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe IEnumerator<PIPoint> GetPointEnumeratorRoot(aa* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (IEnumerator<PIPoint>)((GCHandle)intPtr).Target;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe af* CreateValuesRoot(af* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    internal static unsafe af* CreateValuesRoot(af* root, AFValues value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe af* CreateValuesRoot(af* root, af* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeValuesRoot(af* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe af* SetValuesRoot(af* root, AFValues value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe AFValues GetValuesRoot(af* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (AFValues)((GCHandle)intPtr).Target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe ab* CreateBoxedRoot1(ab* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    /// <summary>
    /// Passing a struct boxes it here, so later changes to the caller's struct do not reach the
    /// held box.
    /// </summary>
    internal static unsafe ab* CreateBoxedRoot1(ab* root, ValueType value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe ab* CreateBoxedRoot1(ab* root, ab* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeBoxedRoot1(ab* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ab* SetBoxedRoot1(ab* root, ValueType value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe ValueType GetBoxedRoot1(ab* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (ValueType)((GCHandle)intPtr).Target;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe ac* CreatePointRoot(ac* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    internal static unsafe ac* CreatePointRoot(ac* root, PIPoint value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe ac* CreatePointRoot(ac* root, ac* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreePointRoot(ac* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ac* SetPointRoot(ac* root, PIPoint value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe PIPoint GetPointRoot(ac* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (PIPoint)((GCHandle)intPtr).Target;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe ad* CreateValuesListRoot(ad* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    internal static unsafe ad* CreateValuesListRoot(ad* root, List<AFValues> value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe ad* CreateValuesListRoot(ad* root, ad* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeValuesListRoot(ad* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ad* SetValuesListRoot(ad* root, List<AFValues> value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe List<AFValues> GetValuesListRoot(ad* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (List<AFValues>)((GCHandle)intPtr).Target;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe ae* CreateBoxedRoot2(ae* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    internal static unsafe ae* CreateBoxedRoot2(ae* root, ValueType value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe ae* CreateBoxedRoot2(ae* root, ae* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeBoxedRoot2(ae* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ae* SetBoxedRoot2(ae* root, ValueType value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe ValueType GetBoxedRoot2(ae* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (ValueType)((GCHandle)intPtr).Target;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe ag* CreateBoxedRoot3(ag* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    internal static unsafe ag* CreateBoxedRoot3(ag* root, ValueType value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe ag* CreateBoxedRoot3(ag* root, ag* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeBoxedRoot3(ag* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ag* SetBoxedRoot3(ag* root, ValueType value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe ValueType GetBoxedRoot3(ag* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (ValueType)((GCHandle)intPtr).Target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe ah* CreateSummariesRoot(ah* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    internal static unsafe ah* CreateSummariesRoot(ah* root, List<IDictionary<AFSummaryTypes, AFValues>> value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe ah* CreateSummariesRoot(ah* root, ah* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeSummariesRoot(ah* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ah* SetSummariesRoot(ah* root, List<IDictionary<AFSummaryTypes, AFValues>> value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe List<IDictionary<AFSummaryTypes, AFValues>> GetSummariesRoot(ah* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (List<IDictionary<AFSummaryTypes, AFValues>>)((GCHandle)intPtr).Target;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe ai* CreateBoxedRoot4(ai* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    internal static unsafe ai* CreateBoxedRoot4(ai* root, ValueType value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe ai* CreateBoxedRoot4(ai* root, ai* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeBoxedRoot4(ai* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ai* SetBoxedRoot4(ai* root, ValueType value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe ValueType GetBoxedRoot4(ai* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (ValueType)((GCHandle)intPtr).Target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe ak* CreateDictionaryRoot(ak* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    internal static unsafe ak* CreateDictionaryRoot(ak* root, Dictionary<string, string> value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe ak* CreateDictionaryRoot(ak* root, ak* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeDictionaryRoot(ak* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ak* SetDictionaryRoot(ak* root, Dictionary<string, string> value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe Dictionary<string, string> GetDictionaryRoot(ak* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (Dictionary<string, string>)((GCHandle)intPtr).Target;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe al* CreateBoxedRoot5(al* root)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    internal static unsafe al* CreateBoxedRoot5(al* root, ValueType value)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [SpecialName]
    internal static unsafe al* CreateBoxedRoot5(al* root, al* other)
    {
        IntPtr intPtr = new IntPtr(*(long*)other);
        IntPtr intPtr2 = (IntPtr)GCHandle.Alloc(((GCHandle)intPtr).Target);
        *(long*)root = (long)intPtr2.ToPointer();
        return root;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeBoxedRoot5(al* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe al* SetBoxedRoot5(al* root, ValueType value)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe ValueType GetBoxedRoot5(al* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (ValueType)((GCHandle)intPtr).Target;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeForManagedCode()
    {
        // uint.MaxValue counts as safe. Otherwise the result is false only for reasons 0 and 1, so
        // any other reason value gives true.
        if (__native_dllmain_reason == uint.MaxValue)
        {
            return true;
        }
        return __native_dllmain_reason != 0 && __native_dllmain_reason != 1;
    }

    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        // Keeps both the original load failure and the exception raised while cleaning up after
        // it. Cleanup passes null as the nested exception when the thrown object is not an
        // Exception.
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        // InitializeUninitializer uses this to hook OnDomainUnload into the unload events.
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [SecuritySafeCritical]
    internal static unsafe int KeepAliveCallback(void* cookie)
    {
        // Boxes int.MaxValue and passes it to GC.KeepAlive, then returns 0 whatever the cookie is.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [SecuritySafeCritical]
    internal static bool NeedsNativeInitialization()
    {
        // True in two cases: pa() holds while jw is false, or pb() holds while jz is false and the
        // native startup state is still uninitialized. NativeExitCallback clears jw and jz and can
        // reset that state, which can turn this back to true.
        if ((pa() && !jw) || (pb() && !jz && __native_startup_state == __enative_startup_state.uninitialized))
        {
            return true;
        }
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsModuleInitialized()
    {
        // Returns jy unchanged.
        return jy;
    }

    internal static void ResetModuleEntered()
    {
        // With moduleEntered at 0, OnDomainUnload does nothing until the field is set again.
        moduleEntered = 0;
    }

    internal static void ResetExitHandled()
    {
        // Lets the next OnDomainUnload run its exit work once more.
        exitHandled = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        // Sets isDefaultDomain back to false.
        isDefaultDomain = false;
    }

    internal static void ResetVtablesState()
    {
        // NotStarted is the state a stage begins in.
        vtablesState = Progress.State.NotStarted;
    }

    internal static void ResetPerProcessState()
    {
        // Returns the per-process stage to NotStarted.
        perProcessState = Progress.State.NotStarted;
    }

    internal static void ResetPerAppDomainState()
    {
        // Returns the per-app-domain stage to NotStarted.
        perAppDomainState = Progress.State.NotStarted;
    }

    internal static void ResetNativeState()
    {
        // Returns the native stage to NotStarted.
        nativeState = Progress.State.NotStarted;
    }

    [SecurityCritical]
    internal static unsafe void InitializeDefaultDomain(LanguageSupport* languageSupport)
    {
        // The message is set before pe runs, so a caller that reports GetErrorMessage after pe
        // throws shows this text rather than an earlier one.
        SetErrorMessage((az*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        pe();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void InitializeUninitializer(LanguageSupport* languageSupport)
    {
        // Sets this stage's message first, so a failure while registering OnDomainUnload reports
        // it.
        SetErrorMessage((az*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(OnDomainUnload);
    }

    [SecurityCritical]
    internal static void RunAppExitCallback()
    {
        // OnDomainUnload and Cleanup call this before checking whether ka reached zero.
        _app_exit_callback();
    }

    [SecurityCritical]
    internal static unsafe int NativeExitCallback(void* cookie)
    {
        // Order matters: _exit_callback runs first, then jw is cleared. _cexit and the reset of
        // the native startup state happen only when kd was set, and kd is then cleared so a second
        // call skips them.
        _exit_callback();
        jw = false;
        if (kd)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.uninitialized;
            kd = false;
        }
        jz = false;
        return 0;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [PrePrepareMethod]
    internal static void OnDomainUnload(object source, EventArgs arguments)
    {
        // moduleEntered is tested first, so the exitHandled flag is not used up when the module
        // was never entered. Interlocked.Exchange lets exactly one unload event through even if
        // several run at once.
        if (moduleEntered != 0 && Interlocked.Exchange(ref exitHandled, 1) == 0)
        {
            // ka is shared with InitializeLanguageSupport and Cleanup, and only the call that
            // brings it to 0 runs pv. For example, after two increments the first unload takes it
            // to 1 and the second takes it to 0 and runs pv.
            bool lastDomain = Interlocked.Decrement(ref ka) == 0;
            RunAppExitCallback();
            if (lastDomain)
            {
                pv();
            }
        }
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static unsafe void Cleanup(LanguageSupport* languageSupport, Exception innerException)
    {
        try
        {
            // Undoes the increment made in InitializeLanguageSupport and runs the exit callbacks.
            // Any failure is rethrown as a nested load exception that keeps innerException.
            bool lastDomain = Interlocked.Decrement(ref ka) == 0;
            RunAppExitCallback();
            if (lastDomain)
            {
                pv();
            }
        }
        catch (Exception ex)
        {
            ThrowNestedModuleLoadException(innerException, ex);
        }
        catch
        {
            // This clause catches thrown objects that are not Exception and carry no details, so
            // the nested exception is null.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [SecurityCritical]
    internal static unsafe LanguageSupport* ConstructLanguageSupport(LanguageSupport* languageSupport)
    {
        // The error-message handle sits in the first 8 bytes of LanguageSupport. It must exist
        // before any SetErrorMessage call, and DestructLanguageSupport frees it.
        CreateErrorMessageRoot((az*)languageSupport);
        return languageSupport;
    }

    [SecurityCritical]
    internal static unsafe void DestructLanguageSupport(LanguageSupport* languageSupport)
    {
        FreeErrorMessageRoot((az*)languageSupport);
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static unsafe void InitializeLanguageSupport(LanguageSupport* languageSupport)
    {
        bool incremented = false;
        // The increment and its flag are set inside a finally block of a constrained region. This
        // makes them happen together or not at all, so Cleanup decrements only when the increment
        // really happened.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // This is the generic message. Stages run by ps can overwrite it, and the last text
            // set becomes the message of the ModuleLoadException below.
            SetErrorMessage((az*)languageSupport, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref ka);
                incremented = true;
            }
            ps(languageSupport);
        }
        catch (Exception ex)
        {
            if (incremented)
            {
                Cleanup(languageSupport, ex);
            }
            // If Cleanup fails, it throws the nested exception itself and this line is not
            // reached.
            ThrowModuleLoadException(GetErrorMessage((az*)languageSupport), ex);
        }
        catch
        {
            if (incremented)
            {
                Cleanup(languageSupport, null);
            }
            ThrowModuleLoadException(GetErrorMessage((az*)languageSupport), null);
        }
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe az* CreateErrorMessageRoot(az* root)
    {
        // Starts with a null target, so GetErrorMessage returns null until SetErrorMessage runs.
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)root = (long)intPtr.ToPointer();
        return root;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeErrorMessageRoot(az* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        ((GCHandle)intPtr).Free();
        *(long*)root = 0L;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe az* SetErrorMessage(az* root, string message)
    {
        // Replaces the target without allocating, so start-up can call it many times on one
        // handle.
        IntPtr intPtr = new IntPtr(*(long*)root);
        GCHandle handle = (GCHandle)intPtr;
        handle.Target = message;
        return root;
    }

    [SecuritySafeCritical]
    internal static unsafe string GetErrorMessage(az* root)
    {
        IntPtr intPtr = new IntPtr(*(long*)root);
        return (string)((GCHandle)intPtr).Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ValueType GetLockHandle()
    {
        // Returns the GCHandle boxed as ValueType, or null when lockHandle is null; callers must
        // unbox it to use it.
        if (lockHandle != null)
        {
            IntPtr value = new IntPtr(lockHandle);
            return GCHandle.FromIntPtr(value);
        }
        return null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void SetLockObject(object value)
    {
        // lockHandle is nulled before qh runs, so GetLockHandle reports no handle until a new one
        // is stored.
        lockHandle = null;
        qh(value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static bool HasLock()
    {
        // The result depends only on whether qi() returns non-null; lockHandle is not read.
        if (qi() != null)
        {
            return true;
        }
        return false;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AcquireLock()
    {
        // When no lock object exists, creates a new one and resets the count to 0, then counts
        // this entry. Nested calls only raise lockCount; for example, two calls leave it at 2.
        if (!HasLock())
        {
            SetLockObject(new object());
            lockCount = 0;
        }
        lockCount++;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLock()
    {
        // qj is called only when the count returns exactly to 0. A release without a matching
        // acquire takes the count to -1, and qj is not called.
        lockCount--;
        if (lockCount == 0)
        {
            qj();
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static bool TryAcquireLock()
    {
        // The result is false only if qi() still returns null after AcquireLock.
        AcquireLock();
        return HasLock();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        // Kept as a separate name for ReleaseLock.
        ReleaseLock();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        // When the lock is held, allocates a 256-byte unmanaged block and stores its encoded
        // address in both kl and km, so the list starts empty. It then sets kk to 32 and returns
        // 1. Returns 0 when TryAcquireLock fails.
        if (TryAcquireLock())
        {
            // AllocHGlobal throws OutOfMemoryException rather than returning zero when the
            // allocation fails.
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            kl = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            km = kl;
            kk = 32uL;
            result = 1;
        }
        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe int _initatexit_app_domain()
    {
        // Same set-up as _initatexit_m, for the app-domain list, but it returns 1 even when
        // TryAcquireLock fails and nothing is allocated.
        if (TryAcquireLock())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // ThisModule serves to find the module containing this code, whose metadata
        // ResolveFunctionPointer reads.
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        ModuleHandle moduleHandle = GetThisModuleHandle();
        // The pointer value is treated as a metadata method token: it is cut to its low 32 bits
        // and resolved in this module. A value that is not a method token of this module makes
        // ResolveMethodHandle throw.
        RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)(nint)methodToken);
        // GetFunctionPointer gives the method's native entry address, which is returned as a
        // callable function-pointer type.
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
