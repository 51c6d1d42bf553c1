/*
 * Throws ArgumentNullException for a null argument, named by the caller's argument expression.
 */
using System.Runtime.CompilerServices;

namespace Pelrenor.Core.Compat;

internal static class Throw
{
    public static void IfNull(object? argument, [CallerArgumentExpression("argument")] string? paramName = null)
    {
        if (argument is null)
            throw new ArgumentNullException(paramName);
    }
}
