/*
 * Writes console lines with a fixed prefix; Error appends the exception text when one is given.
 */
using System;

namespace CharacterManager;

internal static class Log
{
    internal static void Info(string msg) => Console.WriteLine($"[CharacterManager] {msg}");
    internal static void Error(string msg, Exception? e = null) => Console.WriteLine($"[CharacterManager] ERROR {msg}{(e == null ? "" : ": " + e)}");
}
