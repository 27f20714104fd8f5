// Stands for the id holders of the Windows UI Automation interop assembly (the UIA_*Ids modules of
// UIAutomationClient.h), with the ids Nordaren uses. They are constants, so they can stand in patterns.
namespace Interop.UIAutomationClient;

public static class UIA_ControlTypeIds
{
    public const int UIA_ButtonControlTypeId = 50000;
    public const int UIA_EditControlTypeId = 50004;
    public const int UIA_ImageControlTypeId = 50006;
    public const int UIA_ListItemControlTypeId = 50007;
    public const int UIA_ListControlTypeId = 50008;
    public const int UIA_TextControlTypeId = 50020;
    public const int UIA_CustomControlTypeId = 50025;
    public const int UIA_GroupControlTypeId = 50026;
    public const int UIA_DataItemControlTypeId = 50029;
    public const int UIA_DocumentControlTypeId = 50030;
    public const int UIA_WindowControlTypeId = 50032;
    public const int UIA_PaneControlTypeId = 50033;
    public const int UIA_HeaderItemControlTypeId = 50035;
}

public static class UIA_PropertyIds
{
    public const int UIA_RuntimeIdPropertyId = 30000;
    public const int UIA_BoundingRectanglePropertyId = 30001;
    public const int UIA_ControlTypePropertyId = 30003;
    public const int UIA_LocalizedControlTypePropertyId = 30004;
    public const int UIA_NamePropertyId = 30005;
    public const int UIA_ClassNamePropertyId = 30012;
    public const int UIA_IsControlElementPropertyId = 30016;
}

public static class UIA_PatternIds
{
    public const int UIA_ValuePatternId = 10002;
    public const int UIA_TextPatternId = 10014;
}
