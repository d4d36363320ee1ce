/*
 * Prepares a desktop menu tree for display. Map walks the nodes recursively, tidies separators and
 * drops empty entries. It hands each remaining node, together with its already-rendered children,
 * to a caller-supplied render function. ReadLabel strips ampersand access-key markers,
 * DiagnosticLabel picks which labels may be logged verbatim, and ToDips scales pixel coordinates
 * by a rasterization scale.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using ObdeTro.Mobile.Services;

namespace ObdeTro.Mobile.Platforms.Windows;

internal sealed record DesktopMenuNode(
    DesktopMenuKind Kind,
    string Label,
    int CommandId,
    bool IsEnabled,
    bool IsChecked,
    string Shortcut,
    IReadOnlyList<DesktopMenuNode> Children);

internal static class DesktopMenuTree
{
    internal static IReadOnlyList<T> Map<T>(
        IReadOnlyList<DesktopMenuNode> nodes,
        Func<DesktopMenuNode, IReadOnlyList<T>, T> render)
    {
        var rendered = new List<T>();
        DesktopMenuNode? pendingSeparator = null;

        foreach (var node in nodes)
        {
            if (node.Kind == DesktopMenuKind.Separator)
            {
                // A separator is remembered only after something is rendered, and emitted only
                // before the next shown node, so leading, trailing and consecutive separators
                // collapse to at most one between items.
                if (rendered.Count > 0)
                    pendingSeparator = node;
                continue;
            }

            // Children are mapped first so a submenu whose children were all filtered out is
            // dropped as well.
            var children = Map(node.Children, render);
            if (node.Kind == DesktopMenuKind.Submenu && children.Count == 0)
                continue;

            var shownNode = node;
            var (visibleLabel, _) = ReadLabel(node.Label);
            // Text made only of whitespace, control or format characters counts as empty: plain
            // items are skipped, submenus get a fallback label.
            if (!HasVisibleText(visibleLabel))
            {
                if (node.Kind != DesktopMenuKind.Submenu)
                    continue;
                shownNode = node with { Label = "Więcej opcji" };
            }

            if (pendingSeparator is not null)
            {
                rendered.Add(render(pendingSeparator, []));
                pendingSeparator = null;
            }

            rendered.Add(render(shownNode, children));
        }

        return rendered;
    }

    internal static bool HasVisibleText(string label) =>
        label.Any(c => !char.IsWhiteSpace(c)
                       && !char.IsControl(c)
                       && CharUnicodeInfo.GetUnicodeCategory(c)
                       != UnicodeCategory.Format);

    /// <summary>
    /// Only labels of the listed fixed names are written out, JSON-quoted; other names are
    /// redacted, and invisible labels report "&lt;empty&gt;".
    /// </summary>
    internal static string DiagnosticLabel(string name, string label)
        => HasVisibleText(label)
            ? name switch
            {
                "undo" or "redo" or "copy" or "cut" or "paste"
                    or "pasteAndMatchStyle" or "selectAll" or "copyImage"
                    or "saveImageAs" or "copyImageLocation" or "openLinkInNewTab"
                    or "copyLinkLocation" or "inspectElement"
                    => JsonSerializer.Serialize(label),
                _ => "<redacted: dynamic or unknown label>"
            }
            : "<empty>";

    internal static (string Text, string AccessKey) ReadLabel(string label)
    {
        var text = new System.Text.StringBuilder(label.Length);
        var accessKey = string.Empty;

        for (var i = 0; i < label.Length; i++)
        {
            // A trailing '&' stays literal, "&&" yields one '&', and any other '&' is dropped
            // while the first following character becomes the key; that character is still
            // appended next pass. Example: "Save &As && Close" gives ("Save As & Close", "A").
            if (label[i] != '&' || i + 1 == label.Length)
            {
                text.Append(label[i]);
                continue;
            }

            if (label[i + 1] == '&')
            {
                text.Append('&');
                i++;
                continue;
            }

            if (accessKey.Length == 0)
                accessKey = label[i + 1].ToString();
        }

        return (text.ToString(), accessKey);
    }
    internal static (double X, double Y) ToDips(
        double x,
        double y,
        double rasterizationScale)
    {
        // Rejecting a zero, negative or non-finite scale avoids infinite or NaN results; for
        // example (300, 150) at scale 1.5 becomes (200, 100).
        if (!double.IsFinite(rasterizationScale) || rasterizationScale <= 0)
            throw new ArgumentOutOfRangeException(nameof(rasterizationScale));

        return (x / rasterizationScale, y / rasterizationScale);
    }
}
