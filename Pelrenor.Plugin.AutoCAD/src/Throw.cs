/*
 * Throws ArgumentNullException for a null argument, naming the parameter from the caller's
 * argument expression when no name is given.
 */
using System;
using System.Runtime.CompilerServices;

namespace Pelrenor.Plugin.AutoCAD;

internal static class Throw
{
    public static void IfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
    {
        if (argument is null)
        {
            throw new ArgumentNullException(paramName);
        }
    }
}
