/*
 * Adds an extension that tests whether a value equals any listed value.
 */
using System;
using System.Linq;

public static class Ext
{
    public static bool In<T>(this T t, params T[] values)
    {
        return values.Contains(t);
    }
}
