using System.Runtime.InteropServices;

namespace Nordaren.Core;

/// <summary>
/// A location and a length, the kind of pair a read is asked for or an answer reported in.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct Range16(int Location, int Length)
{
    /// <summary>One past the last index in it.</summary>
    public int End => Location + Length;
}
