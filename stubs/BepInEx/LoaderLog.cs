// Stand-in for the BepInEx mod loader (console log): a plain loader's error and warning lines, not the real logger.
using System;

namespace BepInEx;

internal static class LoaderLog
{
    internal static void Error(string message) => Console.Error.WriteLine("[Error  :   BepInEx] " + message);

    internal static void Warning(string message) => Console.Error.WriteLine("[Warning:   BepInEx] " + message);
}
