// The module's jobs, called as the native engine calls them.
using System;
using System.Collections.Generic;
using OSIsoft.AF;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using b;

unsafe
{
    // IsModuleInitialized is read before any other call, because LoadModule already ran as the
    // module initializer when the module loaded.
    Console.WriteLine($"IsModuleInitialized: {Module1.IsModuleInitialized()}");

    Console.WriteLine("Seconds and AF times:");
    foreach (DateTime instant in new[] { new DateTime(2000, 1, 1), new DateTime(2024, 3, 1, 12, 0, 0), new DateTime(4000, 3, 1), new DateTime(8000, 6, 1, 6, 30, 0) })
    {
        foreach (int gmt in new[] { 1, 0 })
        {
            // SpecifyKind makes the same wall-clock value UTC when gmt is 1 and local when it is
            // 0; AFTime turns a local value into UTC, so "back" prints the instant in UTC either
            // way.
            AFTime time = new AFTime(DateTime.SpecifyKind(instant, gmt != 0 ? DateTimeKind.Utc : DateTimeKind.Local));
            double seconds = Module1.AFTimeToSeconds(time, gmt);
            Console.WriteLine($"  {instant:yyyy-MM-dd HH:mm:ss} gmt {gmt}: {seconds} s, back: {Module1.SecondsToAFTime(seconds, gmt).UtcTime:yyyy-MM-dd HH:mm:ss} UTC");
        }
    }

    Console.WriteLine("Time text:");
    // err gets ErrorCapacity characters because kt writes up to that many, NUL included, and is
    // given no size.
    char* err = stackalloc char[Module1.ErrorCapacity];
    char* buffer = stackalloc char[64];
    foreach (string text in new[] { "2024-03-01 12:00:00", "t+8h", "", "next tuesday" })
    {
        // fixed pins each string, and the empty one still yields a pointer to its terminating NUL.
        fixed (char* chars = text)
        {
            Console.WriteLine($"  ParseTime(\"{text}\") = {Module1.ParseTime(chars, err)} {new string(err)}");
        }
    }
    // 64381305600 is the count that the round-trip tests give for 4000-03-01, one day below its
    // plain calendar distance from 1960; -90.7 shows how a negative count is written.
    foreach (double seconds in new[] { 2024913600, 64381305600, -90.7 })
    {
        Module1.FormatTime(seconds, buffer, 64, err);
        Console.WriteLine($"  FormatTime({seconds}) = {new string(buffer)}");
    }

    Console.WriteLine("Points:");
    PIServer server = new PIServer();
    // Only the first case carries the pointsource text that IsInterfacePoint matches; "R" and the
    // missing attribute are the other two cases.
    foreach ((string kind, string pointSource) in new[] { ("the interface's own", InterfacePoint.Source()), ("another", "R"), ("none", null) })
    {
        Dictionary<string, object> attributes = new Dictionary<string, object> { ["pointtype"] = "float32" };
        if (pointSource != null)
        {
            attributes["pointsource"] = pointSource;
        }
        PIPoint point = new PIPoint(server, "sinusoid", attributes);
        Console.WriteLine($"  pointsource {kind}: IsInterfacePoint = {Module1.IsInterfacePoint(point)}");
    }

    Console.WriteLine("Names:");
    foreach ((string first, string second) in new[] { ("Sinusoid", "SINUSOID"), ("alpha", "Beta"), ("beta", "Alpha") })
    {
        fixed (char* a = first, b = second)
        {
            // Math.Sign keeps only the order, since the tests check nothing but the result's sign.
            Console.WriteLine($"  CompareNoCase(\"{first}\", \"{second}\") = {Math.Sign(Module1.CompareNoCase(a, b))}");
        }
    }

    Module1.RegisterApplicationIdentity();
    Console.WriteLine($"Application identity: {PISystems.ApplicationIdentity}");

    Console.WriteLine("Roots:");
    // Each @new(8) gives one 8-byte slot, which a Create call then fills with a root.
    y* names = (y*)Module1.@new(8);
    Module1.CreateStringArrayRoot(names);
    Module1.SetStringArrayRoot(names, new[] { "sinusoid", "cdt158" });
    Console.WriteLine($"  string array root: {string.Join(", ", Module1.GetStringArrayRoot(names))}");
    ac* point1 = (ac*)Module1.@new(8);
    ac* point2 = (ac*)Module1.@new(8);
    Module1.CreatePointRoot(point1, new PIPoint(server, "cdt158", new Dictionary<string, object>()));
    // point2 is made from point1's root, so it keeps cdt158 after point1 is set to sinusoid.
    Module1.CreatePointRoot(point2, point1);
    Module1.SetPointRoot(point1, new PIPoint(server, "sinusoid", new Dictionary<string, object>()));
    Console.WriteLine($"  point root: {Module1.GetPointRoot(point1).Name}, its copy: {Module1.GetPointRoot(point2).Name}");
    ab* boxed = (ab*)Module1.@new(8);
    Module1.CreateBoxedRoot1(boxed, 42.5);
    Console.WriteLine($"  boxed root: {Module1.GetBoxedRoot1(boxed)}");
    // Each slot is given back by its Delete call with 1; the tests call delete themselves only
    // after passing 0.
    Module1.DeleteStringArrayRoot(names, 1);
    Module1.DeletePointRoot(point1, 1);
    Module1.DeletePointRoot(point2, 1);
    Module1.DeleteBoxedRoot1(boxed, 1);
}
