/*
 * Sends information to standard output, and fatal errors and exceptions to standard error with a
 * fixed prefix.
 */
using System;

namespace GenericUnits.Utils
{
    public static class OutputFormatter
    {
        public static void OutputInformation(string message)
        {
            Console.WriteLine(message);
        }

        public static void OutputFatalError(string message)
        {
            Console.Error.WriteLine("Fatal error: " + message);
        }

        public static void OutputException(Exception ex)
        {
            // Only the exception type and message are printed: no stack trace, no inner
            // exceptions.
            Console.Error.WriteLine("Exception " + ex.GetType().FullName + ": " + ex.Message);
        }
    }
}
