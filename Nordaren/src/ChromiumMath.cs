using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Interop.UIAutomationClient;
using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// Formulas in Chromium are UI Automation elements that announce themselves as
/// <c>math</c>, with IAccessible2 attributes behind them.
/// </summary>
internal static partial class ChromiumMath
{
    internal static Action<string>? Trace;

    private const string MathType = "math";

    /// <summary>
    /// A formula read from the page, with the element it came from and whether it
    /// stands as a block.
    /// </summary>
    internal sealed record Found(
        IUIAutomationElement? Element,
        MathMarkup.Formula Formula,
        bool Block,
        bool StartsBlock = false,
        bool EndsBlock = false)
    {
        public FormulaHighlight.Formula ForText =>
            new(Formula.Tokens, Formula.Words, Block, StartsBlock, EndsBlock);
    }

    /// <summary>
    /// A formula element and where it sits in the document, as a path of child indices
    /// from the document down.
    /// </summary>
    /// <remarks>
    /// <c>StartsBlock</c> and <c>EndsBlock</c> tell whether nothing that speaks comes
    /// before or after it in its block.
    /// </remarks>
    internal readonly record struct Placed(
        IUIAutomationElement Element,
        List<int> Path,
        bool StartsBlock,
        bool EndsBlock);

    private static readonly Guid IID_IAccessible = new("618736E0-3C3D-11CF-810C-00AA00389B71");
    private static readonly Guid IID_IAccessible2 = new("E89F726E-C4F4-4c19-BB19-B647D7FA8478");

    [ComImport, Guid("6d5140c1-7436-11ce-8034-00aa006009fa"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IServiceProvider
    {
        [PreserveSig]
        int QueryService(in Guid service, in Guid riid, out nint ppv);
    }

    // get_attributes sits at slot 45 of IAccessible2's vtable.
    private const int OBJID_CLIENT = unchecked((int)0xFFFFFFFC);
    private const int GetAttributesSlot = 45;

    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(
        nint hwnd, int objectId, in Guid riid, [MarshalAs(UnmanagedType.Interface)] out Accessibility.IAccessible acc);

    /// <summary>
    /// IAccessible2 methods are COM stdcall. The object pointer is passed first, as the implicit
    /// this.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetBstr(nint self, out nint bstr);

    public static bool IsMath(IUIAutomationElement e)
    {
        // Both the localized type and the custom control type must match, so an ordinary control
        // that happens to be localized as "math" is not taken.
        try { return e.CurrentLocalizedControlType == MathType && e.CurrentControlType == UIA_ControlTypeIds.UIA_CustomControlTypeId; }
        catch (System.Runtime.InteropServices.COMException) { return false; }
    }

    /// <summary>
    /// The outermost <c>Math</c> element around a node, or null.
    /// </summary>
    public static IUIAutomationElement? Around(IUIAutomation automation, IUIAutomationElement e)
    {
        IUIAutomationTreeWalker w = automation.RawViewWalker;
        IUIAutomationElement? found = null;
        try
        {
            IUIAutomationElement? c = e;
            // A text leaf inside a formula starts the climb from its parent.
            if (!IsMath(c) && c.CurrentControlType == UIA_ControlTypeIds.UIA_TextControlTypeId)
                c = w.GetParentElement(c);
            // The climb keeps going while elements are formulas, so nested math resolves to the
            // outermost one. The guard caps it at 60 levels.
            for (int guard = 0; guard < 60 && c != null && IsMath(c); guard++)
            {
                found = c;
                c = w.GetParentElement(c);
            }
        }
        catch (System.Runtime.InteropServices.COMException) { }
        return found;
    }

    /// <summary>
    /// <see cref="Around"/>, or a formula standing just before an image.
    /// </summary>
    /// <remarks>
    /// The previous siblings of the image and of its first few ancestors are tried;
    /// one that speaks ends the search.
    /// </remarks>
    public static IUIAutomationElement? DrawnOrAround(IUIAutomation automation, IUIAutomationElement e)
    {
        IUIAutomationElement? around = Around(automation, e);
        if (around != null) return around;

        try
        {
            if (e.CurrentControlType != UIA_ControlTypeIds.UIA_ImageControlTypeId) return null;

            IUIAutomationTreeWalker w = automation.RawViewWalker;
            IUIAutomationElement? at = e;
            // Only the image and its first two ancestors are tried, so the search stays near the
            // image.
            for (int up = 0; at != null && up < 3; up++)
            {
                IUIAutomationElement? before = w.GetPreviousSiblingElement(at);
                if (before != null)
                {
                    // A formula sibling may itself sit inside a larger formula, so the outermost
                    // one is returned.
                    if (IsMath(before)) return Around(automation, before) ?? before;
                    IUIAutomationElement? inside = before.FindFirst(
                        TreeScope.TreeScope_Descendants,
                        automation.CreateAndCondition(
                            automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, UIA_ControlTypeIds.UIA_CustomControlTypeId),
                            automation.CreatePropertyCondition(UIA_PropertyIds.UIA_LocalizedControlTypePropertyId, MathType)));
                    if (inside != null) return inside;
                    // A sibling that speaks means text stands between the formula and the image,
                    // so the image is not treated as drawing it.
                    if (Says(before.BuildUpdatedCache(NameAndType(automation)))) return null;
                }
                at = w.GetParentElement(at);
            }
        }
        catch (System.Runtime.InteropServices.COMException) { }
        return null;
    }

    private static IUIAutomationCacheRequest NameAndType(IUIAutomation automation)
    {
        IUIAutomationCacheRequest r = automation.CreateCacheRequest();
        r.AddProperty(UIA_PropertyIds.UIA_NamePropertyId);
        r.AddProperty(UIA_PropertyIds.UIA_ControlTypePropertyId);
        return r;
    }

    /// <summary>
    /// The formulas in a paragraph and the blocks after it, each with its path from
    /// the document, within a small budget of nodes, calls and time.
    /// </summary>
    public static List<Placed> From(
        IUIAutomation automation, Reader reader, IUIAutomationElement paragraph, int max = 40)
    {
        var found = new List<Placed>();
        var clock = Stopwatch.StartNew();
        int seen = 0, calls = 0;

        // The hard limits are 1500 nodes, 150 calls and 100 ms. A walk that finds nothing within
        // 20 calls or 30 ms stops early, so pages without formulas cost little.
        bool Spent() => found.Count >= max || seen >= 1500 || calls >= 150
            || clock.ElapsedMilliseconds >= 100
            // A walk that has found no formula yet gives up sooner.
            || (found.Count == 0 && (calls >= 20 || clock.ElapsedMilliseconds >= 30));

        IUIAutomationCacheRequest Request(TreeScope scope)
        {
            IUIAutomationCacheRequest r = automation.CreateCacheRequest();
            // Raw view is the complete tree; the control view prunes inline elements.
            r.TreeFilter = automation.RawViewCondition;
            r.TreeScope = scope;
            r.AddProperty(UIA_PropertyIds.UIA_ControlTypePropertyId);
            r.AddProperty(UIA_PropertyIds.UIA_LocalizedControlTypePropertyId);
            r.AddProperty(UIA_PropertyIds.UIA_NamePropertyId);
            r.AddProperty(UIA_PropertyIds.UIA_RuntimeIdPropertyId);
            r.AddProperty(UIA_PropertyIds.UIA_BoundingRectanglePropertyId);
            return r;
        }

        // Walks a cached subtree depth first, carrying each node's parent and its
        // sibling array for the alone test.
        void Collect(IUIAutomationElement root, List<int> at)
        {
            var stack = new Stack<(IUIAutomationElement, List<int>, IUIAutomationElement?, IUIAutomationElementArray?, int)>();
            stack.Push((root, at, null, null, -1));

            // The node counter is shared with Spent, so a subtree collected in one call still
            // counts against the whole walk.
            while (stack.Count > 0 && found.Count < max && ++seen < 1500)
            {
                var (e, path, parent, kids, index) = stack.Pop();

                if (IsMath(e.CachedControlType, e))
                {
                    // The alone test has to read siblings, so formulas are placed as
                    // they are met rather than once the whole tree is in hand.
                    var (startsBlock, endsBlock) = kids == null || parent == null
                        ? (false, false)
                        : Alone(parent, kids, index);
                    found.Add(new Placed(e, path, startsBlock, endsBlock));
                    continue;
                }

                IUIAutomationElementArray? children = e.GetCachedChildren();
                // Pushed in reverse, so they come off in document order.
                for (int i = (children?.Length ?? 0) - 1; i >= 0; i--)
                    stack.Push((children!.GetElement(i), [.. path, i], e, children, i));
            }
        }

        try
        {
            IUIAutomationCacheRequest light = Request(TreeScope.TreeScope_Element);
            IUIAutomationCacheRequest whole = Request(TreeScope.TreeScope_Subtree);
            IUIAutomationTreeWalker walker = automation.RawViewWalker;

            void Visit(IUIAutomationElement e, List<int> path)
            {
                if (Spent()) return;
                tagRECT extent = e.CachedBoundingRectangle;

                // Formulas and anything short come in one subtree request; taller
                // blocks are entered a child at a time.
                if (IsMath(e.CachedControlType, e) || extent.bottom - extent.top <= 900)
                {
                    calls++;
                    Collect(e.BuildUpdatedCache(whole), path);
                    return;
                }

                int i = 0;
                for (IUIAutomationElement? kid = walker.GetFirstChildElementBuildCache(e, light);
                     kid != null && !Spent(); kid = walker.GetNextSiblingElementBuildCache(kid, light))
                {
                    calls++;
                    Visit(kid, [.. path, i++]);
                }
            }

            List<int>? where = reader.PathTo(paragraph);
            // An element without a known path, or the document itself, leaves nothing to place the
            // walk against.
            if (where == null || where.Count == 0) return found;

            IUIAutomationElement e = paragraph.BuildUpdatedCache(light);
            Visit(e, where);

            // Then the blocks after the paragraph, climbing out of its parents up to
            // the document, until the budget is spent.
            while (!Spent() && where.Count > 0)
            {
                calls++;
                IUIAutomationElement? next = walker.GetNextSiblingElementBuildCache(e, light);
                if (next != null)
                {
                    where = [.. where.Take(where.Count - 1), where[^1] + 1];
                    Visit(next, where);
                    e = next;
                    continue;
                }

                IUIAutomationElement? up = walker.GetParentElementBuildCache(e, light);
                // The climb stops at the document or at a one-entry path, so it never walks past
                // the page into the browser's own elements.
                if (up == null || where.Count <= 1 || up.CachedControlType == UIA_ControlTypeIds.UIA_DocumentControlTypeId) break;
                where = [.. where.Take(where.Count - 1)];
                e = up;
            }
        }
        catch (System.Runtime.InteropServices.COMException) { /* The page moved under us. */ }

        Trace?.Invoke($"walked {seen} in {calls} calls for {found.Count} formulas in {clock.ElapsedMilliseconds} ms");
        return found;
    }

    private static bool IsMath(int type, IUIAutomationElement e) =>
        type == UIA_ControlTypeIds.UIA_CustomControlTypeId
        && e.GetCachedPropertyValue(UIA_PropertyIds.UIA_LocalizedControlTypePropertyId) is string s
        && s == MathType;

    /// <summary>
    /// An element's cached name, or its current one where the cache refuses it.
    /// </summary>
    private static string Name(IUIAutomationElement e)
    {
        // This falls back to a live read when the cache was built without the name.
        try { return e.CachedName; }
        catch (System.ArgumentException) { return e.CurrentName; }
    }

    /// <summary>
    /// What an accessibility object serves as its attributes, or <c>null</c> where it
    /// serves none.
    /// </summary>
    /// <remarks>
    /// Read through the IAccessible2 interface the object serves from its service
    /// provider.
    /// </remarks>
    private static Dictionary<string, string>? Attributes(Accessibility.IAccessible acc)
    {
        // The IAccessible2 interface is obtained through the service provider, keyed by the
        // IAccessible service. A failed HRESULT or a null pointer both mean the object has no
        // attributes.
        if (acc is not IServiceProvider sp
            || sp.QueryService(IID_IAccessible, IID_IAccessible2, out nint ia2) != 0 || ia2 == 0)
            return null;

        try
        {
            // Called through the vtable, since IAccessible2 has no managed definition here.
            var get = Marshal.GetDelegateForFunctionPointer<GetBstr>(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(ia2), GetAttributesSlot * IntPtr.Size));
            // A failing HRESULT or a null BSTR yields null rather than an empty dictionary.
            if (get(ia2, out nint bstr) != 0 || bstr == 0) return null;
            // The BSTR belongs to the caller, so it is freed even when parsing throws.
            try { return MathMarkup.Ia2Attributes(Marshal.PtrToStringBSTR(bstr)); }
            finally { Marshal.FreeBSTR(bstr); }
        }
        finally { Marshal.Release(ia2); }
    }

    /// <summary>
    /// Whether nothing that speaks comes before, and after, the formula at
    /// <paramref name="index"/> among the children of <paramref name="parent"/>.
    /// </summary>
    /// <remarks>
    /// Both are false unless the parent is a block and is clearly wider than the
    /// formula.
    /// </remarks>
    internal static (bool StartsBlock, bool EndsBlock) Alone(IUIAutomationElement parent, IUIAutomationElementArray kids, int index)
    {
        if (!IsBlock(parent.CachedControlType))
            return (false, false);

        tagRECT wrap = parent.CachedBoundingRectangle;
        tagRECT mine = kids.GetElement(index).CachedBoundingRectangle;
        // The parent must be clearly wider than the formula. For example, a formula 200 wide needs
        // a parent wider than 200 × 1.5 + 24 = 324. A formula filling most of its parent is
        // treated as inline text, not a block.
        if (wrap.right - wrap.left <= (mine.right - mine.left) * 1.5 + 24) return (false, false);

        // The formula starts the block when no earlier sibling speaks. Index 0 has no earlier
        // siblings, so it always passes.
        bool startsBlock = !Enumerable.Range(0, index).Any(k => Says(kids.GetElement(k)));
        // The count is Length − index − 1. For the last child this is zero, so it always ends the
        // block.
        bool endsBlock = !Enumerable.Range(index + 1, kids.Length - index - 1).Any(k => Says(kids.GetElement(k)));

        return (startsBlock, endsBlock);
    }

    /// <summary>
    /// Each <c>Math</c> element in a document, in document order.
    /// </summary>
    public static List<IUIAutomationElement> All(IUIAutomation automation, IUIAutomationElement document)
    {
        var r = new List<IUIAutomationElement>();
        try
        {
            IUIAutomationCacheRequest req = automation.CreateCacheRequest();
            // Raw view, so formulas outside the control view are found too.
            req.TreeFilter = automation.RawViewCondition;
            req.AddProperty(UIA_PropertyIds.UIA_BoundingRectanglePropertyId);
            req.AddProperty(UIA_PropertyIds.UIA_NamePropertyId);
            req.AddProperty(UIA_PropertyIds.UIA_RuntimeIdPropertyId);
            // Math elements that are control elements or carry a name.
            IUIAutomationElementArray? all = document.FindAllBuildCache(
                TreeScope.TreeScope_Descendants,
                automation.CreateAndConditionFromArray(
                [
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, UIA_ControlTypeIds.UIA_CustomControlTypeId),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_LocalizedControlTypePropertyId, MathType),
                    automation.CreateOrCondition(
                        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsControlElementPropertyId, true),
                        automation.CreateNotCondition(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_NamePropertyId, "")))
                ]),
                req);
            // FindAll returns descendants in tree order, which is taken as document order.
            for (int i = 0; all != null && i < all.Length; i++) r.Add(all.GetElement(i));
        }
        catch (System.Runtime.InteropServices.COMException) { }
        return r;
    }

    /// <summary>
    /// Index of the first formula starting at or after <paramref name="from"/> in
    /// document order, or <c>formulas.Count</c>.
    /// </summary>
    /// <remarks><paramref name="formulas"/> must be ordered as the page lays out.</remarks>
    public static int FirstAtOrAfter(IUIAutomationTextPattern tp, List<IUIAutomationElement> formulas, IUIAutomationTextRange from)
    {
        // A formula the text provider cannot find, or one whose range it refuses, is
        // treated as one at or after the caret, since pausing in front of a formula
        // that might not have been aligned is preferable to skipping past one.
        int lo = 0, hi = formulas.Count;
        while (lo < hi)
        {
            // This is a binary search. It is only correct when the formulas are in page order, so
            // that "at or after" is false for a prefix and then true for the rest.
            int m = (lo + hi) / 2;
            bool atOrAfter;
            try { atOrAfter = tp.RangeFromChild(formulas[m]).CompareEndpoints(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, from, TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) >= 0; }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ArgumentException or InvalidOperationException)
            { atOrAfter = true; }
            // On true the answer is m or earlier; on false it is after m. The range shrinks each
            // round, so the loop ends, returning formulas.Count when no formula qualifies.
            if (atOrAfter) { hi = m; } else { lo = m + 1; }
        }
        return lo;
    }

    /// <summary>
    /// Whether a control type can hold a formula as a block of its own.
    /// </summary>
    internal static bool IsBlock(int type) => type is
        UIA_ControlTypeIds.UIA_ButtonControlTypeId
        or UIA_ControlTypeIds.UIA_ListItemControlTypeId
        or UIA_ControlTypeIds.UIA_TextControlTypeId
        or UIA_ControlTypeIds.UIA_GroupControlTypeId
        or UIA_ControlTypeIds.UIA_DataItemControlTypeId
        or UIA_ControlTypeIds.UIA_DocumentControlTypeId
        or UIA_ControlTypeIds.UIA_PaneControlTypeId
        or UIA_ControlTypeIds.UIA_HeaderItemControlTypeId;

    /// <summary>
    /// Whether an element speaks: an image never does, one with a visible character
    /// in its name does, and otherwise anything but text, custom and group elements
    /// counts.
    /// </summary>
    internal static bool Says(IUIAutomationElement e)
    {
        int type = e.CachedControlType;
        // Images are skipped, since their names describe a drawing rather than text in the flow.
        if (type == UIA_ControlTypeIds.UIA_ImageControlTypeId) return false;

        // Zero-width and format characters do not count as speech.
        bool speaks = (e.CachedName ?? "").EnumerateRunes().Any(r =>
            !Rune.IsWhiteSpace(r) &&
            r.Value is not (0x200B or 0x200C or 0x200D or 0x200E or 0x200F or (>= 0x2060 and <= 0x2064) or 0xFEFF or 0xFFFC));
        if (speaks) return true;

        // Nameless text, custom and group elements are taken as wrappers. Any other control type
        // counts as speaking even without a name.
        return type is not (UIA_ControlTypeIds.UIA_TextControlTypeId
            or UIA_ControlTypeIds.UIA_CustomControlTypeId
            or UIA_ControlTypeIds.UIA_GroupControlTypeId);
    }

    /// <summary>
    /// Reads a page's formulas through IAccessible2, remembering the paths of the
    /// elements met on the way.
    /// </summary>
    internal sealed partial class Reader
    {
        private readonly IUIAutomation _automation;
        private readonly IUIAutomationCacheRequest _withChildren;
        private readonly Accessibility.IAccessible? _root;
        private readonly string _rootKey;
        private readonly Dictionary<string, List<int>> _paths = new();
        private readonly Dictionary<string, Accessibility.IAccessible> _ia2 = new();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        private static readonly Dictionary<string, Found> Seen = new();

        public Reader(IUIAutomation automation, IUIAutomationElement anyOnThePage)
        {
            _automation = automation;
            _withChildren = automation.CreateCacheRequest();
            _withChildren.TreeFilter = automation.RawViewCondition;
            _withChildren.TreeScope = TreeScope.TreeScope_Element | TreeScope.TreeScope_Children;
            _withChildren.AddProperty(UIA_PropertyIds.UIA_RuntimeIdPropertyId);
            _withChildren.AddProperty(UIA_PropertyIds.UIA_ControlTypePropertyId);
            _withChildren.AddProperty(UIA_PropertyIds.UIA_NamePropertyId);
            _withChildren.AddProperty(UIA_PropertyIds.UIA_BoundingRectanglePropertyId);
            _root = null;
            _rootKey = "";
            try
            {
                IUIAutomationElement? document = TopDocument(automation, anyOnThePage);
                if (document == null) return;

                // A window's own element carries its handle after 42 in its runtime id.
                int[] id = document.GetRuntimeId();
                // A runtime id of at least two entries starting with 42 is taken as carrying a
                // window handle in its second entry. Any other shape leaves the handle zero, and
                // the reader stays not ready.
                nint hwnd = id.Length >= 2 && id[0] == 42 ? id[1] : 0;
                if (hwnd == 0
                    || AccessibleObjectFromWindow(hwnd, OBJID_CLIENT, IID_IAccessible, out Accessibility.IAccessible acc) != 0
                    || acc == null)
                    return;

                Dictionary<string, string>? attributes = Attributes(acc);
                // The root is only accepted when IAccessible2 reports it as the document node.
                // Otherwise every path built from the UI Automation document could be offset from
                // the accessibility tree.
                if (attributes == null || attributes.GetValueOrDefault("tag") != "#document") return;

                _root = acc;
                _rootKey = Key(id);
                // The document's own path is empty, so every other path is relative to it and the
                // climb in PathOf can stop there.
                _paths[_rootKey] = [];
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidCastException or ArgumentException) { }
        }

        public bool Ready => _root != null;

        public long ElapsedMs => _clock.ElapsedMilliseconds;

        public Found? Read(IUIAutomationElement math)
        {
            if (_root == null) return null;

            Found? known = Known(math);
            if (known != null) return known;

            try
            {
                var (path, startsBlock, endsBlock) = PathOf(math);
                if (path == null)
                {
                    Trace?.Invoke("no path");
                    return null;
                }
                return ReadAt(math, path, startsBlock, endsBlock);
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidCastException or ArgumentException or InvalidOperationException)
            {
                Trace?.Invoke("read failed: " + ex.GetType().Name);
                return null;
            }
        }

        public List<int>? PathTo(IUIAutomationElement e)
        {
            if (_root == null) return null;
            try { return PathOf(e).Path; }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidCastException or ArgumentException or InvalidOperationException)
            { return null; }
        }

        /// <summary>
        /// Child indices from the document down to an element, climbing until an
        /// ancestor with a known path is met, and whether the element stands alone.
        /// </summary>
        private (List<int>? Path, bool StartsBlock, bool EndsBlock) PathOf(IUIAutomationElement e)
        {
            var climbed = new List<(string Key, int Index)>();
            IUIAutomationElement at = e;
            string key = Key(at.GetRuntimeId());
            bool startsBlock = false, endsBlock = false;

            // The climb is capped at 80 levels. A path that needs more is reported as unknown.
            for (int up = 0; up < 80; up++)
            {
                if (_paths.TryGetValue(key, out List<int>? known))
                {
                    var path = new List<int>(known);
                    for (int n = climbed.Count - 1; n >= 0; n--)
                    {
                        path.Add(climbed[n].Index);
                        // Each climbed ancestor gets its own copy of the path. Sharing one list
                        // would let the appends for deeper elements change paths already stored.
                        _paths[climbed[n].Key] = new List<int>(path);
                    }
                    return (path, startsBlock, endsBlock);
                }

                IUIAutomationElement? parent = _automation.RawViewWalker.GetParentElementBuildCache(at, _withChildren);
                if (parent == null) return (null, false, false);

                IUIAutomationElementArray? kids = parent.GetCachedChildren();
                int index = -1;
                for (int i = 0; i < (kids?.Length ?? 0); i++)
                {
                    // Siblings are matched by runtime id text, because element references from
                    // different cache requests cannot be compared directly.
                    if (Key((int[])kids!.GetElement(i).GetCachedPropertyValue(UIA_PropertyIds.UIA_RuntimeIdPropertyId)) == key)
                    {
                        index = i;
                        break;
                    }
                }
                // An element missing from its parent's children means the tree changed mid-climb.
                // No path is better than a wrong one.
                if (index < 0) return (null, false, false);

                // Only the element's own parent decides whether it stands alone. Higher ancestors
                // only extend the path.
                if (up == 0) (startsBlock, endsBlock) = Alone(parent, kids!, index);

                climbed.Add((key, index));
                at = parent;
                key = Key((int[])parent.GetCachedPropertyValue(UIA_PropertyIds.UIA_RuntimeIdPropertyId));
            }
            return (null, false, false);
        }

        private static void Remember(IUIAutomationElement math, Found f)
        {
            string key;
            try
            {
                // The cached runtime id is preferred. A live call is the fallback when the element
                // was fetched without one.
                key = math.GetCachedPropertyValue(UIA_PropertyIds.UIA_RuntimeIdPropertyId) is int[] id
                    ? Key(id)
                    : Key(math.GetRuntimeId());
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidCastException or ArgumentException)
            {
                return;
            }

            lock (Seen)
            {
                // The cache is simply emptied past 2000 entries, which bounds memory without any
                // eviction order. The lock is needed because Seen is static and shared by every
                // reader.
                if (Seen.Count > 2000) Seen.Clear();
                // The element is dropped so the shared cache holds no live COM element beyond the
                // page it came from.
                Seen[key] = f with { Element = null };
            }
        }

        /// <summary>
        /// The accessibility object at a path, starting from the deepest one already met.
        /// </summary>
        private Accessibility.IAccessible? At(List<int> path)
        {
            Accessibility.IAccessible? acc = _root;
            int from = 0;
            // With an empty path, the loop never runs and the root itself is returned.
            for (int n = path.Count; n > 0; n--)
            {
                // The longest prefix already cached wins. Searching from the full path downward
                // means the first hit is the deepest one, and only the rest of the path is walked.
                if (_ia2.TryGetValue(string.Join(",", path.Take(n)), out Accessibility.IAccessible? cached))
                {
                    from = n;
                    acc = cached;
                    break;
                }
            }

            for (int i = from; i < path.Count && acc != null; i++)
            {
                // get_accChild takes one-based child ids, while paths hold zero-based indices from
                // the UI Automation tree, so each index is shifted by one. This assumes both trees
                // list the same children in the same order.
                acc = acc.get_accChild(path[i] + 1) as Accessibility.IAccessible;
                // Every prefix reached is cached, so a later path that shares it can start from
                // there instead of from the document.
                if (acc != null) _ia2[string.Join(",", path.Take(i + 1))] = acc;
            }
            return acc;
        }

        private static string Key(int[] runtimeId) => string.Join(".", runtimeId);

        /// <summary>
        /// The outermost document above an element, stopping at its window or pane.
        /// </summary>
        private static IUIAutomationElement? TopDocument(IUIAutomation automation, IUIAutomationElement e)
        {
            IUIAutomationTreeWalker w = automation.RawViewWalker;
            IUIAutomationElement? top = null;
            IUIAutomationElement? at = e;
            // The last document met wins, so the outermost is kept. Reaching a window or pane ends
            // the climb, so documents of other pages are never reached.
            for (int up = 0; at != null && up < 100; up++, at = w.GetParentElement(at))
            {
                int type = at.CurrentControlType;
                if (type == UIA_ControlTypeIds.UIA_DocumentControlTypeId) top = at;
                else if (type is UIA_ControlTypeIds.UIA_WindowControlTypeId or UIA_ControlTypeIds.UIA_PaneControlTypeId) break;
            }
            return top;
        }
    }
}
