/*
 * Checks the module's start on load, its domain-unload stop, the module lock's counting and
 * ResolveFunctionPointer, all on Module1's shared statics. Each test puts that state back: the
 * stop test starts the module again and the lock test reacquires the holds it released.
 */
using System;
using Xunit;

public unsafe class ModuleStartTests
{
    [Fact]
    public void TheModuleStartsWhenItLoads()
    {
        Assert.True(Module1.IsModuleInitialized());
        Assert.False(Module1.NeedsNativeInitialization());
        Assert.True(Module1.HasLock());
    }

    [Fact]
    public void TheStopRunsOnceAndLeavesTheModuleToStartAgain()
    {
        int domains = Module1.ka;
        // The stop lowers the domain count ka, makes native start needed again and leaves both
        // exit lists' begin pointers null; a second call changes nothing.
        Module1.OnDomainUnload(null, EventArgs.Empty);
        Assert.Equal(domains - 1, Module1.ka);
        Assert.True(Module1.NeedsNativeInitialization());
        Assert.True(Module1.kl == null && Module1.__onexitbegin_app_domain == null);

        Module1.OnDomainUnload(null, EventArgs.Empty);
        Assert.Equal(domains - 1, Module1.ka);

        // Loaded again, as a new domain would load it.
        Module1.ResetExitHandled();
        // ResetExitHandled and then LoadModule start the module again, as a new domain would,
        // which restores ka.
        Module1.LoadModule();
        Assert.Equal(domains, Module1.ka);
        Assert.False(Module1.NeedsNativeInitialization());
    }

    [Fact]
    public void TheLockNeedsAsManyReleasesAsAcquires()
    {
        int held = Module1.lockCount;
        for (int i = 0; i < held; i++)
        {
            Module1.ReleaseLock();
        }
        Assert.False(Module1.HasLock());

        Assert.True(Module1.TryAcquireLock());
        // Acquiring while the lock is held nests it, so one release still leaves the lock held.
        Module1.AcquireLock();
        Module1.ReleaseLock();
        Assert.True(Module1.HasLock());
        Module1.ExitLock();
        Assert.False(Module1.HasLock());

        for (int i = 0; i < held; i++)
        {
            Module1.AcquireLock();
        }
    }

    [Fact]
    public void ResolveFunctionPointerGivesAPointerToTheMethod()
    {
        int token = typeof(Module1).GetMethod(nameof(Module1.TicksToSeconds), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).MetadataToken;
        delegate*<long, double> ticksToSeconds = (delegate*<long, double>)Module1.ResolveFunctionPointer((delegate*<void*>)(nint)token);
        // Worked: 2000-01-01 is 14610 days after 1960-01-01 (40 years, 10 of them leap), which is
        // 1262304000 seconds.
        Assert.Equal(1262304000, ticksToSeconds(new DateTime(2000, 1, 1).Ticks));
    }
}
