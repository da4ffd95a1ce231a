using System;
using System.Reflection;

internal static class InterfacePoint
{
    /// <summary>The pointsource text that IsInterfacePoint compares with, read from its own code.</summary>
    internal static string Source()
    {
        MethodInfo method = typeof(Module1).GetMethod(nameof(Module1.IsInterfacePoint), BindingFlags.Static | BindingFlags.NonPublic);
        byte[] il = method.GetMethodBody().GetILAsByteArray();
        for (int i = 0; i + 4 < il.Length; i++)
        {
            // ldstr with a user-string token
            if (il[i] == 0x72 && il[i + 4] == 0x70 && method.Module.ResolveString(BitConverter.ToInt32(il, i + 1)) is string text && text != "pointsource")
            {
                return text;
            }
        }
        return null;
    }
}
