/*
 * Checks the seconds count from 1960-01-01, taken on UTC or local wall-clock time as gmt chooses,
 * including its one-day drops from 4000-03-01 and 8000-03-01. Also checks ParseTime and
 * FormatTime: success clears err, failure gives -1 or null with the message, text is cut at
 * bufferL, and negative counts are written as durations.
 */
using System;
using OSIsoft.AF.Time;
using Xunit;

// Module1 keeps its state in statics: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class TimeTests
{
    /// <summary>
    /// Base has no kind, so subtracting it counts plain wall-clock ticks.
    /// </summary>
    private static readonly DateTime Base = new DateTime(1960, 1, 1);

    [Fact]
    public void SecondsCountFrom1960OnTheChosenScale()
    {
        AFTime utc = new AFTime(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        AFTime local = new AFTime(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local));
        // Worked: 2000-01-01 00:00 is 14610 days after Base, which is 1262304000 seconds on either
        // scale.
        Assert.Equal(1262304000, Module1.AFTimeToSeconds(utc, 1));
        Assert.Equal(1262304000, Module1.AFTimeToSeconds(local, 0));
        Assert.Equal(utc.UtcTime, Module1.SecondsToAFTime(1262304000, 1).UtcTime);
        Assert.Equal(local.UtcTime, Module1.SecondsToAFTime(1262304000, 0).UtcTime);
    }

    [Fact]
    public void CountIsOneDayLowerFrom4000AndTwoFrom8000AndRoundTrips()
    {
        // From 4000-03-01 the count is 86400 s below the plain difference, and from 8000-03-01 it
        // is 172800 s below. For 4000-03-01 that gives 745154 days (64381305600 s) against a plain
        // 745155.
        foreach ((DateTime instant, double correction) in new[]
        {
            (new DateTime(4000, 2, 28, 23, 59, 59), 0.0),
            (new DateTime(4000, 3, 1), 86400.0),
            (new DateTime(8000, 2, 28, 23, 59, 59), 86400.0),
            (new DateTime(8000, 3, 1), 172800.0),
        })
        {
            foreach (int gmt in new[] { 1, 0 })
            {
                AFTime time = new AFTime(DateTime.SpecifyKind(instant, gmt != 0 ? DateTimeKind.Utc : DateTimeKind.Local));
                double seconds = Module1.AFTimeToSeconds(time, gmt);
                Assert.Equal((instant - Base).TotalSeconds - correction, seconds);
                Assert.Equal(seconds, Module1.AFTimeToSeconds(Module1.SecondsToAFTime(seconds, gmt), gmt));
            }
        }
    }

    [Fact]
    public void ParseTimeReadsTextAsLocalSecondsAndClearsErr()
    {
        char* err = stackalloc char[Module1.ErrorCapacity];
        // err starts as "x", so the empty result proves that ParseTime wrote to it.
        err[0] = 'x';
        fixed (char* text = "2024-03-01 12:00:00")
        {
            // Worked: 2024-03-01 is 23436 days after Base; adding 12 hours gives 2024913600.
            Assert.Equal(2024913600, Module1.ParseTime(text, err));
        }
        Assert.Equal("", new string(err));
    }

    [Fact]
    public void ParseTimeReadsEmptyTextAsAFTimeOfOneMillisecond()
    {
        double expected = (DateTime.UnixEpoch.AddMilliseconds(1).ToLocalTime() - Base).TotalSeconds;
        fixed (char* text = "")
        {
            Assert.Equal(expected, Module1.ParseTime(text, null), 6);
        }
        Assert.Equal(expected, Module1.ParseTime(null, null), 6);
    }

    [Fact]
    public void ParseTimeOfNoTimeGivesMinusOneAndTheMessage()
    {
        char* err = stackalloc char[Module1.ErrorCapacity];
        fixed (char* text = "next tuesday")
        {
            Assert.Equal(-1.0, Module1.ParseTime(text, err));
            // A null err is allowed, and the failure then shows only as the -1.
            Assert.Equal(-1.0, Module1.ParseTime(text, null));
        }
        Assert.Contains("next tuesday", new string(err));
    }

    [Fact]
    public void FormatTimeWritesTextThatReadsBack()
    {
        char* buffer = stackalloc char[64];
        char* err = stackalloc char[Module1.ErrorCapacity];
        err[0] = 'x';
        Assert.True(Module1.FormatTime(2024913600, buffer, 64, err) == buffer);
        Assert.Equal("", new string(err));
        Assert.Equal(2024913600, Module1.ParseTime(buffer, err));
    }

    [Fact]
    public void FormatTimeCutsTheTextAtBufferL()
    {
        char* buffer = stackalloc char[8];
        buffer[5] = 'x';
        // A bufferL of 5 holds "2024" and the NUL, and nothing past it is written.
        Module1.FormatTime(2024913600, buffer, 5, null);
        Assert.Equal("2024", new string(buffer));
        Assert.Equal('x', buffer[5]);
    }

    [Fact]
    public void FormatTimeWritesANegativeTimeAsADurationOfWholeSeconds()
    {
        char* buffer = stackalloc char[64];
        Module1.FormatTime(-90.7, buffer, 64, null);
        // 90.7 loses its fraction and its sign, giving 90 s, written as 00:01:30.
        Assert.Equal("00:01:30", new string(buffer));
    }

    [Fact]
    public void FormatTimePastYear9999GivesNullAndTheMessage()
    {
        char* buffer = stackalloc char[64];
        char* err = stackalloc char[Module1.ErrorCapacity];
        // 3e11 s is about 9507 years after 1960, past year 9999, so the result is null and err
        // gets a message.
        Assert.True(Module1.FormatTime(3e11, buffer, 64, err) == null);
        Assert.NotEqual("", new string(err));
    }
}
