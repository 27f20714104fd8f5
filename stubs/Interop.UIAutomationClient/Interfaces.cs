// Stands for the COM interfaces and the CUIAutomation8 coclass of the Windows UI Automation interop
// assembly (a typelib import of UIAutomationClient.h), with the members Nordaren calls.
//
// COM calls a method by its place in the interface's table, so every interface lists its methods in
// Windows' order up to the last one used. The ones Nordaren never calls keep their place as
// parameterless void methods under their Windows names (get_X for a property), and are never called.
using System.Runtime.InteropServices;

namespace Interop.UIAutomationClient;

[ComImport, Guid("30CBE57D-D9D0-452A-AB13-7AC5AC4825EE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomation
{
    int CompareElements(IUIAutomationElement el1, IUIAutomationElement el2);
    void CompareRuntimeIds();
    IUIAutomationElement GetRootElement();
    IUIAutomationElement ElementFromHandle(IntPtr hwnd);
    IUIAutomationElement ElementFromPoint(tagPOINT pt);
    IUIAutomationElement GetFocusedElement();
    void GetRootElementBuildCache(); void ElementFromHandleBuildCache(); void ElementFromPointBuildCache();
    void GetFocusedElementBuildCache(); void CreateTreeWalker(); void get_ControlViewWalker(); void get_ContentViewWalker();
    IUIAutomationTreeWalker RawViewWalker { get; }
    IUIAutomationCondition RawViewCondition { get; }
    IUIAutomationCondition ControlViewCondition { get; }
    void get_ContentViewCondition();
    IUIAutomationCacheRequest CreateCacheRequest();
    void CreateTrueCondition(); void CreateFalseCondition();
    IUIAutomationCondition CreatePropertyCondition(int propertyId, [MarshalAs(UnmanagedType.Struct)] object value);
    void CreatePropertyConditionEx();
    IUIAutomationCondition CreateAndCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2);
    IUIAutomationCondition CreateAndConditionFromArray(
        [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN)] IUIAutomationCondition[] conditions);
    void CreateAndConditionFromNativeArray();
    IUIAutomationCondition CreateOrCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2);
    IUIAutomationCondition CreateOrConditionFromArray(
        [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN)] IUIAutomationCondition[] conditions);
    void CreateOrConditionFromNativeArray();
    IUIAutomationCondition CreateNotCondition(IUIAutomationCondition condition);
}

[ComImport, Guid("D22108AA-8AC5-49A5-837B-37BBB3D7591E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationElement
{
    void SetFocus();
    [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_INT)]
    int[] GetRuntimeId();
    IUIAutomationElement FindFirst(TreeScope scope, IUIAutomationCondition condition);
    void FindAll(); void FindFirstBuildCache();
    IUIAutomationElementArray FindAllBuildCache(TreeScope scope, IUIAutomationCondition condition, IUIAutomationCacheRequest cacheRequest);
    IUIAutomationElement BuildUpdatedCache(IUIAutomationCacheRequest cacheRequest);
    void GetCurrentPropertyValue(); void GetCurrentPropertyValueEx();
    [return: MarshalAs(UnmanagedType.Struct)]
    object GetCachedPropertyValue(int propertyId);
    void GetCachedPropertyValueEx(); void GetCurrentPatternAs(); void GetCachedPatternAs();
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object GetCurrentPattern(int patternId);
    void GetCachedPattern(); void GetCachedParent();
    IUIAutomationElementArray GetCachedChildren();
    int CurrentProcessId { get; }
    int CurrentControlType { get; }
    string CurrentLocalizedControlType { get; }
    string CurrentName { get; }
    void get_CurrentAcceleratorKey(); void get_CurrentAccessKey(); void get_CurrentHasKeyboardFocus();
    void get_CurrentIsKeyboardFocusable(); void get_CurrentIsEnabled(); void get_CurrentAutomationId();
    void get_CurrentClassName(); void get_CurrentHelpText(); void get_CurrentCulture();
    void get_CurrentIsControlElement(); void get_CurrentIsContentElement();
    int CurrentIsPassword { get; }
    IntPtr CurrentNativeWindowHandle { get; }
    void get_CurrentItemType(); void get_CurrentIsOffscreen(); void get_CurrentOrientation(); void get_CurrentFrameworkId();
    void get_CurrentIsRequiredForForm(); void get_CurrentItemStatus();
    tagRECT CurrentBoundingRectangle { get; }
    void get_CurrentLabeledBy(); void get_CurrentAriaRole(); void get_CurrentAriaProperties();
    void get_CurrentIsDataValidForForm(); void get_CurrentControllerFor(); void get_CurrentDescribedBy();
    void get_CurrentFlowsTo(); void get_CurrentProviderDescription(); void get_CachedProcessId();
    int CachedControlType { get; }
    void get_CachedLocalizedControlType();
    string CachedName { get; }
    void get_CachedAcceleratorKey(); void get_CachedAccessKey(); void get_CachedHasKeyboardFocus();
    void get_CachedIsKeyboardFocusable(); void get_CachedIsEnabled(); void get_CachedAutomationId();
    string CachedClassName { get; }
    void get_CachedHelpText(); void get_CachedCulture(); void get_CachedIsControlElement();
    void get_CachedIsContentElement(); void get_CachedIsPassword(); void get_CachedNativeWindowHandle();
    void get_CachedItemType(); void get_CachedIsOffscreen(); void get_CachedOrientation(); void get_CachedFrameworkId();
    void get_CachedIsRequiredForForm(); void get_CachedItemStatus();
    tagRECT CachedBoundingRectangle { get; }
}

[ComImport, Guid("14314595-B4BC-4055-95F2-58F2E42C9855"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationElementArray
{
    int Length { get; }
    IUIAutomationElement GetElement(int index);
}

[ComImport, Guid("352FFBA8-0973-437C-A61F-F64CAFD81DF9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationCondition
{
}

[ComImport, Guid("B32A92B5-BC25-4078-9C08-D7EE95C48E03"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationCacheRequest
{
    void AddProperty(int propertyId);
    void AddPattern(); void Clone();
    TreeScope TreeScope { get; set; }
    IUIAutomationCondition TreeFilter { get; set; }
}

[ComImport, Guid("4042C624-389C-4AFC-A630-9DF854A541FC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationTreeWalker
{
    IUIAutomationElement GetParentElement(IUIAutomationElement element);
    void GetFirstChildElement(); void GetLastChildElement(); void GetNextSiblingElement();
    IUIAutomationElement GetPreviousSiblingElement(IUIAutomationElement element);
    void NormalizeElement();
    IUIAutomationElement GetParentElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);
    IUIAutomationElement GetFirstChildElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);
    void GetLastChildElementBuildCache();
    IUIAutomationElement GetNextSiblingElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);
}

[ComImport, Guid("32EBA289-3583-42C9-9C59-3B6D9A1E9B6A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationTextPattern
{
    IUIAutomationTextRange RangeFromPoint(tagPOINT pt);
    IUIAutomationTextRange RangeFromChild(IUIAutomationElement child);
    IUIAutomationTextRangeArray GetSelection();
    void GetVisibleRanges();
    IUIAutomationTextRange DocumentRange { get; }
}

[ComImport, Guid("A543CC6A-F4AE-494B-8239-C814481187A8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationTextRange
{
    IUIAutomationTextRange Clone();
    void Compare();
    int CompareEndpoints(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint);
    void ExpandToEnclosingUnit(TextUnit textUnit);
    void FindAttribute();
    IUIAutomationTextRange FindText(string text, int backward, int ignoreCase);
    void GetAttributeValue();
    [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)]
    double[] GetBoundingRectangles();
    IUIAutomationElement GetEnclosingElement();
    string GetText(int maxLength);
    void Move();
    int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count);
    void MoveEndpointByRange(TextPatternRangeEndpoint srcEndPoint, IUIAutomationTextRange range, TextPatternRangeEndpoint targetEndPoint);
}

[ComImport, Guid("CE4AE76A-E717-4C98-81EA-47371D028EB6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationTextRangeArray
{
    int Length { get; }
    IUIAutomationTextRange GetElement(int index);
}

[ComImport, Guid("A94CD8B1-0844-4CD6-9D2D-640537AB39E9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationValuePattern
{
    void SetValue();
    string CurrentValue { get; }
    int CurrentIsReadOnly { get; }
}

// The coclass as the typelib import gives it: an interface that `new` creates through its class. Windows
// derives it from IUIAutomation2 (whose IID it carries); the calls go through IUIAutomation.
[ComImport, Guid("34723AFF-0C9D-49D0-9896-7AB52DF8CD8A"), CoClass(typeof(CUIAutomation8Class)),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface CUIAutomation8 : IUIAutomation
{
}

/// <summary>
/// This class declares no members and implements no interface, unlike the typelib import's class,
/// which implements the coclass interface and declares each of its methods; here it only carries
/// the class id that `new CUIAutomation8()` creates the COM object from, so every call has to go
/// through an interface the object is used as.
/// </summary>
[ComImport, Guid("E22AD333-B25F-460C-83D0-0581107395C9"), ClassInterface(ClassInterfaceType.None)]
public class CUIAutomation8Class
{
}
