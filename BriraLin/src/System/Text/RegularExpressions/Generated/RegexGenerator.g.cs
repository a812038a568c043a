namespace System.Text.RegularExpressions.Generated
{
    using System.Text.RegularExpressions;

    internal sealed class WindowsPathRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly WindowsPathRegex Instance = new();

        /// <summary>Initializes the instance.</summary>
        private WindowsPathRegex()
            : base("(?:[A-Za-z]:\\\\|\\\\\\\\)[^\\r\\n\"\'<>|]*", RegexOptions.None)
        {
        }
    }
}
