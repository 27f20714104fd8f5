// Stands for the enums and structs of the Windows UI Automation interop assembly that Nordaren uses,
// named and numbered as UIAutomationClient.h has them.
using System.Runtime.InteropServices;

namespace Interop.UIAutomationClient;

public enum TreeScope
{
    TreeScope_None = 0,
    TreeScope_Element = 1,
    TreeScope_Children = 2,
    TreeScope_Descendants = 4,
    TreeScope_Parent = 8,
    TreeScope_Ancestors = 16,
    TreeScope_Subtree = 7,
}

public enum TextPatternRangeEndpoint
{
    TextPatternRangeEndpoint_Start = 0,
    TextPatternRangeEndpoint_End = 1,
}

public enum TextUnit
{
    TextUnit_Character = 0,
    TextUnit_Format = 1,
    TextUnit_Word = 2,
    TextUnit_Line = 3,
    TextUnit_Paragraph = 4,
    TextUnit_Page = 5,
    TextUnit_Document = 6,
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct tagRECT
{
    public int left;
    public int top;
    public int right;
    public int bottom;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct tagPOINT
{
    public int x;
    public int y;
}
