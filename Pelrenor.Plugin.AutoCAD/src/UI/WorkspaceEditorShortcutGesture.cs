/*
 * Decides whether a WPF key event matches a text gesture such as "Ctrl+Shift+S". Matches parses
 * the gesture into a set of modifiers and one key, then compares them with the live modifier state
 * and with the event's key, which ResolveEffectiveKey recovers when Alt is held.
 */
using System;
using System.Linq;
using System.Windows.Input;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal static class WorkspaceEditorShortcutGesture
{
    /// <summary>
    /// With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt gestures
    /// would never match without this.
    /// </summary>
    internal static Key ResolveEffectiveKey(Key key, Key systemKey)
    {
        return key == Key.System ? systemKey : key;
    }

    public static bool Matches(KeyEventArgs args, string gesture)
    {
        if (args is null || string.IsNullOrWhiteSpace(gesture))
        {
            return false;
        }

        var tokens = gesture
            .Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(static token => token.Trim())
            .ToArray();
        if (tokens.Length == 0)
        {
            return false;
        }

        ModifierKeys expectedModifiers = ModifierKeys.None;
        string? keyToken = null;

        // Modifier names ignore case and may repeat; any other token becomes the key, and a later
        // one replaces an earlier one.
        foreach (var token in tokens)
        {
            if (string.Equals(token, "Ctrl", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "Control", StringComparison.OrdinalIgnoreCase))
            {
                expectedModifiers |= ModifierKeys.Control;
                continue;
            }

            if (string.Equals(token, "Alt", StringComparison.OrdinalIgnoreCase))
            {
                expectedModifiers |= ModifierKeys.Alt;
                continue;
            }

            if (string.Equals(token, "Shift", StringComparison.OrdinalIgnoreCase))
            {
                expectedModifiers |= ModifierKeys.Shift;
                continue;
            }

            if (string.Equals(token, "Win", StringComparison.OrdinalIgnoreCase))
            {
                expectedModifiers |= ModifierKeys.Windows;
                continue;
            }

            keyToken = token;
        }

        // A gesture of modifiers only, or one whose key name doesn't parse as a Key, never
        // matches.
        if (keyToken is null || !Enum.TryParse(keyToken, ignoreCase: true, out Key expectedKey))
        {
            return false;
        }

        var effectiveKey = ResolveEffectiveKey(args.Key, args.SystemKey);
        // Modifiers must match exactly, so "Ctrl+S" fails while Ctrl+Shift+S is held.
        return Keyboard.Modifiers == expectedModifiers && effectiveKey == expectedKey;
    }
}
