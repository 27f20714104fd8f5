using System.Runtime.InteropServices;
using Interop.UIAutomationClient;
using Nordaren.Core;

namespace Nordaren;

internal static partial class ChromiumMath
{
    internal sealed partial class Reader
    {
        /// <summary>
        /// A formula any reader has read before, found by its element's runtime id, the key
        /// <see cref="Remember"/> keeps it under.
        /// </summary>
        private static Found? Known(IUIAutomationElement math)
        {
            string key;
            try
            {
                key = math.GetCachedPropertyValue(UIA_PropertyIds.UIA_RuntimeIdPropertyId) is int[] id
                    ? Key(id)
                    : Key(math.GetRuntimeId());
            }
            catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException)
            {
                return null;
            }
            lock (Seen) return Seen.TryGetValue(key, out Found? f) ? f with { Element = math } : null;
        }

        /// <summary>
        /// The formula at a path, from the MathML that Chromium serves in the IAccessible2
        /// attribute <c>math</c>.
        /// </summary>
        private Found? ReadAt(IUIAutomationElement math, List<int> path, bool startsBlock, bool endsBlock)
        {
            Dictionary<string, string>? attributes = At(path) is { } acc ? Attributes(acc) : null;
            // No markup here means the path led somewhere else, or the page serves none.
            if (attributes?.GetValueOrDefault("math") is not { Length: > 0 } markup
                || MathMarkup.Read(markup) is not { } formula)
            {
                Trace?.Invoke("no markup");
                return null;
            }
            // The attribute display holds the CSS display: "block math" for a formula set apart,
            // "math" or "inline" for one in a line of text.
            var found = new Found(math, formula, attributes.GetValueOrDefault("display")?.StartsWith("block") == true,
                startsBlock, endsBlock);
            Remember(math, found);
            return found;
        }
    }
}
