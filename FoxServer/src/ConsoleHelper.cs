using System;

namespace FoxServer
{
    /// <summary>
    /// Writes one coloured line to the console and restores the previous colour.
    /// </summary>
    public static class ConsoleHelper
    {
        public static void WriteHeader(string message) => WriteLine(message, ConsoleColor.Cyan);

        public static void WriteError(string message) => WriteLine(message, ConsoleColor.Red);

        public static void WriteSuccess(string message) => WriteLine(message, ConsoleColor.Green);

        public static void WriteInfo(string message) => WriteLine(message, ConsoleColor.White);

        public static void WriteWarning(string message) => WriteLine(message, ConsoleColor.Yellow);

        public static void WriteHighLight(string message) => WriteLine(message, ConsoleColor.Magenta);

        /// <summary>
        /// Console.ForegroundColor is shared by the whole process, so concurrent calls can colour
        /// each other's lines or restore the wrong colour.
        /// </summary>
        private static void WriteLine(string message, ConsoleColor color)
        {
            ConsoleColor previous = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine(message);
            // This is not in a finally block, so if WriteLine throws, the new colour stays set.
            Console.ForegroundColor = previous;
        }
    }
}
