using System.Collections.Generic;
using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// The editor and page bounds of a document in a process, with its braille selection.
/// </summary>
internal sealed record DocsPage(int Pid, ScreenRect Editor, IReadOnlyList<ScreenRect> Pages, string BrailleSelection);
