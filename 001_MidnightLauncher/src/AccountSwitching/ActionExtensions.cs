/*
 * Adds a fluent extension that runs an action on a value, then returns that value.
 */
using System;

namespace AccountSwitching;

internal static class ActionExtensions
{
    public static T Apply<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
