namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.Buffers;
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    [GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.14.36720")]
    internal sealed class WindowsPathRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly WindowsPathRegex Instance = new();

        /// <summary>Initializes the instance.</summary>
        private WindowsPathRegex()
        {
            pattern = "(?:[A-Za-z]:\\\\|\\\\\\\\)[^\\r\\n\"\'<>|]*";
            roptions = RegexOptions.None;
            Regex.ValidateMatchTimeout(GeneratedRegexStatics.s_defaultTimeout);
            internalMatchTimeout = GeneratedRegexStatics.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 1;
        }

        /// <summary>Provides a factory for creating <see cref="RegexRunner"/> instances to be used by methods on <see cref="Regex"/>.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by methods on <see cref="Regex"/>.</summary>
            protected override RegexRunner CreateInstance() => new Runner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    while (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        if (TryMatchAtCurrentPosition(inputSpan) || runtextpos == inputSpan.Length)
                        {
                            break;
                        }
                        runtextpos++;

                        if (GeneratedRegexStatics.s_hasTimeout)
                        {
                            CheckTimeout();
                        }
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    if (pos <= inputSpan.Length - 2)
                    {
                        ReadOnlySpan<char> slice = inputSpan.Slice(pos);
                        for (int i = 0; i < slice.Length - 1; i++)
                        {
                            int indexOfPos = slice.Slice(i + 1).IndexOfAny(':', '\\');
                            if (indexOfPos < 0)
                            {
                                break;
                            }
                            i += indexOfPos;
                            if (char.IsAsciiLetter(slice[i]) || slice[i] == '\\')
                            {
                                runtextpos = pos + i;
                                return true;
                            }
                        }
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Determine whether <paramref name="inputSpan"/> at base.runtextpos is a match for the regular expression.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if the regular expression matches at the current position; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    int mode = 0;
                    int pos2 = 0;

                    // Match an alternation: [A-Za-z]:\\|\\\\
                    ReadOnlySpan<char> alt_slice = inputSpan.Slice(pos);
                    pos2 = pos;
                    if ((uint)alt_slice.Length >= 3 && char.IsAsciiLetter(alt_slice[0]) && alt_slice.Slice(1).StartsWith(":\\", StringComparison.OrdinalIgnoreCase)) // ^[A-Za-z](?:)[\u003A](?:)[\u005C]
                    {
                        mode = 0;
                        pos += 3;
                        alt_slice = inputSpan.Slice(pos);
                    }
                    else
                    {
                        pos = pos2;
                        alt_slice = inputSpan.Slice(pos);
                        if (!alt_slice.StartsWith("\\\\", StringComparison.Ordinal)) // ^[\u005C](?:)[\u005C]
                        {
                            return false;
                        }
                        mode = 1;
                        pos += 2;
                        alt_slice = inputSpan.Slice(pos);
                    }

                    // Match a negative loop: [^\r\n\"\'\<\>|]*
                    int indexOfAny = alt_slice.IndexOfAny(GeneratedRegexStatics.PathTerminators);
                    if (indexOfAny < 0)
                    {
                        indexOfAny = alt_slice.Length;
                    }

                    alt_slice = alt_slice.Slice(indexOfAny);
                    pos += indexOfAny;

                    runtextpos = pos;
                    Capture(0, matchStart, pos);
                    return true;
                }
            }
        }
    }

    [GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.14.36720")]
    internal static class GeneratedRegexStatics
    {
        /// <summary>Default timeout to use when performing matching operations.</summary>
        internal static readonly TimeSpan s_defaultTimeout =
            AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan t ?
                t : Regex.InfiniteMatchTimeout;

        /// <summary>Whether a timeout has been set.</summary>
        internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;

        /// <summary>SearchValues representing the set "\n\r\"\'&lt;&gt;|".</summary>
        internal static readonly SearchValues<char> PathTerminators = SearchValues.Create("\n\r\"\'<>|");
    }
}
