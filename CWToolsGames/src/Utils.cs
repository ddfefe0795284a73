using System;
using Microsoft.FSharp.Core;

namespace CWTools.Utilities
{
    public static class Utils
    {
        /// <summary>
        /// Warnings go to standard error so that they never mix with a program's own output.
        /// </summary>
        public static FSharpFunc<string, Unit> logWarning { get; } =
            FuncConvert.FromAction<string>(message => Console.Error.WriteLine("[Warning] " + message));
    }
}
