/*
 * Connects a windowed process to the console of the process that launched it, so Console output
 * written after the call reaches that terminal.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

namespace Pelrenor.Diagnostics.Wpf;

internal static class ConsoleHost
{
    private const uint AttachParentProcess = unchecked((uint)-1);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    public static void AttachToParent()
    {
        // If attaching fails, the method returns without replacing the Console writers.
        if (!AttachConsole(AttachParentProcess))
        {
            return;
        }

        Console.OutputEncoding = Encoding.UTF8;
        var output = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
        var error = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };
        Console.SetOut(output);
        Console.SetError(error);
    }
}
