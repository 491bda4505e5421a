/*
 * Bit flags for pointer buttons held down; combine them with bitwise OR.
 */
using System;

namespace TouchTracking
{
    [Flags]
    public enum TouchActionButton
    {
        None = 0,
        Left = 1,
        Middle = 2,
        Right = 4,
        X1 = 8,
        X2 = 16,
        Barrel = 32
    }
}
