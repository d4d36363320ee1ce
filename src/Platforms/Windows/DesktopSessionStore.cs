/*
 * Saves and restores the desktop browser's windows and tabs as JSON in the profile folder. Load
 * reads the multi-window shape, falls back to the older single-window shape, and normalizes the
 * result; Save normalizes before writing, so both directions apply the same limits.
 * DesktopWindowList keeps open windows apart from their activation order.
 */
using System.Text.Json;

namespace ObdeTro.Mobile.Platforms.Windows;

internal sealed record SavedTab(string Address, string Title);
/// <summary>The older single-window file, still read by Load.</summary>
internal sealed record SavedTabs(List<SavedTab> Tabs, int Selected);
/// <summary>Window bounds in screen pixels.</summary>
internal sealed record SavedDesktopPlacement(int Left, int Top, int Right, int Bottom);

/// <summary>Persists desktop tabs and multiple independent browser windows.</summary>
internal sealed record SavedDesktopWindow(
	List<SavedTab> Tabs, int Selected, SavedDesktopPlacement? Placement = null);
internal sealed record SavedDesktopSession(
	List<SavedDesktopWindow> Windows, int ActiveWindow = 0);

internal sealed class DesktopSessionStore(string path)
{
	private string filePath = path;
	internal const int MaximumWindows = 10, MaximumTabs = 30;

	internal static DesktopSessionStore Create()
		=> new(Path.Combine(DesktopUpdater.ProfileFolder(), "desktop-tabs.json"));

	internal SavedDesktopSession Load()
	{
		try
		{
			var info = new FileInfo(filePath);
			// A missing file or one over 1 MiB skips parsing and falls through to the empty
			// default.
			if (info is { Exists: true, Length: <= 1_048_576 })
			{
				var text = File.ReadAllText(filePath);
				var session = JsonSerializer.Deserialize<SavedDesktopSession>(text);
				// A legacy file has no Windows property, so it deserializes with Windows null and
				// is retried as SavedTabs.
				if (session?.Windows is not null) return Normalize(session);
				var legacy = JsonSerializer.Deserialize<SavedTabs>(text);
				if (legacy?.Tabs is not null)
					return Normalize(new SavedDesktopSession([
						new SavedDesktopWindow(legacy.Tabs, legacy.Selected)]));
			}
		}
		catch (Exception ex) when (ex is IOException or
			UnauthorizedAccessException or JsonException)
		{
			// Starting without optional tabs is preferable to crashing.
		}
		// One window with no tabs, returned for any file that is missing, too large, unreadable or
		// unrecognised.
		return new SavedDesktopSession([new SavedDesktopWindow([], 0)]);
	}

	internal static SavedDesktopWindow Normalize(SavedDesktopWindow window)
	{
		var source = window.Tabs ?? [];
		// Selected is clamped against the unfiltered list, then found again by original index;
		// with five tabs, Selected 3 and tab 1 removed, the kept indices are 0, 2, 3, 4, so the
		// selection becomes 2. If the selected tab itself is removed, FindIndex gives -1, which
		// Math.Max turns into 0.
		var selected = Math.Clamp(window.Selected, 0, Math.Max(0, source.Count - 1));
		var tabs = source
			.Select((tab, index) => (tab, index))
			.Where(entry => entry.tab is not null && CanMove(entry.tab.Address))
			.Take(MaximumTabs)
			.ToList();
		var selectedIndex = tabs.FindIndex(entry => entry.index == selected);
		var cleanTabs = tabs
			.Select(entry => entry.tab with { Title = CleanTitle(entry.tab.Title) })
			.ToList();
		var placement = window.Placement;
		if (placement is { } value)
		{
			// Computed in long so extreme coordinates cannot overflow; sizes outside 200–32768
			// wide or 150–32768 high are dropped.
			var width = (long)value.Right - value.Left;
			var height = (long)value.Bottom - value.Top;
			if (width < 200 || width > 32768 || height < 150 || height > 32768)
				placement = null;
		}
		return new SavedDesktopWindow(
			cleanTabs, Math.Max(0, selectedIndex), placement);
	}

	internal static SavedDesktopSession Normalize(SavedDesktopSession session)
	{
		// Null windows are skipped before the cap, and one empty window is added if none remain,
		// so ActiveWindow always clamps to a valid index.
		var windows = (session.Windows ?? [])
			.Where(window => window is not null)
			.Take(MaximumWindows)
			.Select(Normalize)
			.ToList();
		if (windows.Count == 0) windows.Add(new SavedDesktopWindow([], 0));
		return new SavedDesktopSession(
			windows, Math.Clamp(session.ActiveWindow, 0, windows.Count - 1));
	}

	internal static bool CanMove(string address)
		=> DesktopLinkRules.IsTrustedOrigin(address)
			&& !DesktopLinkRules.IsAuthenticationBoundary(address);

	private static string CleanTitle(string title)
	{
		var value = string.IsNullOrWhiteSpace(title)
			? "ObdeTro"
			: string.Concat(title.Where(c => !char.IsControl(c)));
		// If char 199 is a high surrogate, the cut is at 199 so a surrogate pair is not split.
		return value.Length <= 200 ? value
			: value[..(char.IsHighSurrogate(value[199]) ? 199 : 200)];
	}

	internal void Save(SavedDesktopSession session)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
			// Writing to .tmp and then moving it over the file means a failed write leaves the
			// previous file in place.
			var temporaryPath = filePath + ".tmp";
			var value = Normalize(session);
			File.WriteAllText(temporaryPath, JsonSerializer.Serialize(value));
			File.Move(temporaryPath, filePath, overwrite: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Saving tabs is useful, but a browser session should not crash.
		}
	}
}

internal sealed class DesktopWindowList<T> where T : class
{
	internal List<T> Items { get; } = [];
	// Real activation order, not list order: the first tracked window
	// is not always the visible one after startup reuse, closing, or
	// user activation of another browser (or the desktop shell) window.
	private readonly List<T> activationOrder = [];
	/// <summary>
	/// Falls back to the first tracked window when activationOrder is empty.
	/// </summary>
	internal T? Active => activationOrder.LastOrDefault() ?? Items.FirstOrDefault();

	internal void Add(T window)
	{
		Items.Add(window);
		// New windows go to the least-recent end, so adding one does not change Active.
		activationOrder.Insert(0, window);
	}

	internal void Activate(T window)
	{
		// Untracked windows are ignored; a tracked one moves to the end and becomes Active.
		if (!Items.Contains(window)) return;
		activationOrder.Remove(window);
		activationOrder.Add(window);
	}

	internal void Remove(T window)
	{
		Items.Remove(window);
		activationOrder.Remove(window);
	}
}
