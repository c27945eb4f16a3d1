/*
 * Two small helpers: LogException writes the message and then the exception's full text to
 * standard error on separate lines, and Join joins a sequence of strings with a separator.
 */
using System;
using System.Collections.Generic;

namespace Elvavex.Helpers
{
    public static class CmsHelper
    {
        public static void LogException(Exception ex, string message)
        {
            Console.Error.WriteLine("{0}\n{1}", message, ex);
        }
    }

    public static class EnumerableExtensions
    {
        public static string Join(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }
    }
}
