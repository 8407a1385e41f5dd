using XSharp;
using XSharp.Internal;

#pragma warning disable 1591

/// <summary>This STATIC CLASS contains exported Functions and Procedures from Module(s).</summary>
static class Module
{
    /// <summary>
    /// Startup hook that forwards to InitAppFunctions, whose body is empty, so it has no effect.
    /// </summary>
    public static void RunInitProcs() => Classmate_SMApi.Functions.InitAppFunctions();
}
#pragma warning restore 1591
