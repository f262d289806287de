using System.IO;

namespace Belnonia.Agent.Extensions
{
    public static class StringExtensions
    {
        private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Replaces the characters that are invalid in a file name with '_'.
        /// </summary>
        public static string CleanFileNameString(this string value)
        {
            foreach (char invalid in InvalidFileNameChars)
            {
                value = value.Replace(invalid, '_');
            }

            return value;
        }
    }
}
