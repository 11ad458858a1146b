/*
 * Reads the command line once, at type initialisation, to find out whether any preview flag is
 * present (Active) and whether review mode was requested (Review).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleMex
{
    public static class DeveloperPreview
    {
        static readonly string[] flags = { "-cardPreview", "-battlePreview", "-incomePreview", "-forecastPreview",
            "-historyPreview", "-reviewPreview", "-menuPreview", "-setupPreview", "-gameplayPreview" };
        public static readonly bool Active = IsEnabled(Environment.GetCommandLineArgs());
        /// <summary>
        /// -reviewPreview is also in flags, so Review being true implies Active.
        /// </summary>
        public static readonly bool Review = Environment.GetCommandLineArgs().Contains("-reviewPreview");

        public static bool IsEnabled(IEnumerable<string> arguments)
        {
            return arguments.Any(argument => flags.Contains(argument));
        }
    }
}
