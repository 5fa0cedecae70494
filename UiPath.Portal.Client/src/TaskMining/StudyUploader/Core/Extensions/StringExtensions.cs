/*
 * Appends a suffix to a string only when it is absent, e.g. "api" with "/" gives "api/", while
 * "api/" stays "api/".
 */
namespace TaskMining.StudyUploader.Core.Extensions
{
    using System;

    public static class StringExtensions
    {
        public static string EnsureEndsWith(this string source, string ending)
        {
            // A null source throws instead of returning the ending alone.
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (source.EndsWith(ending))
            {
                return source;
            }

            return source + ending;
        }
    }
}
