using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Pelrenor.Plugin.AutoCAD;

/// <summary>
/// Module initializer that hooks up assembly resolution on plugin load.
/// </summary>
internal static class AssemblyLoader
{
    /// <summary>
    /// The runtime calls this once, before other code in this module runs, so the handlers are
    /// registered before any dependency needs resolving.
    /// </summary>
    [ModuleInitializer]
    public static void Run()
    {
        AssemblyLoadContext.Default.Resolving += AssemblyResolver.OnResolving;

        var ctx = AssemblyLoadContext.GetLoadContext(typeof(AssemblyLoader).Assembly);
        // If the plugin was loaded into its own non-default context, that context also gets the
        // handler; the reference check keeps the default context from being subscribed twice.
        if (ctx != null && !ReferenceEquals(ctx, AssemblyLoadContext.Default))
        {
            ctx.Resolving += AssemblyResolver.OnResolving;
        }

        // Also handled through the AppDomain-level event.
        AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.OnAppDomainResolve;
    }
}
