/*
 * Immutable records: a window's handle, process, name, area and covered rectangles, and a rest
 * tied to it.
 */
using Nordaren.Core;

namespace Nordaren;

internal sealed record ScreenTarget(nint Window, int Pid, string AppName, ScreenRect Area, IReadOnlyList<ScreenRect> Covered);

internal sealed record ScreenRest(ScreenTarget Target, double Top, ScreenRect Column, List<ScreenRect> Controls, bool KeepSources = false);
