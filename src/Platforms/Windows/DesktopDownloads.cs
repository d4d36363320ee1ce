/*
 * Takes over WebView2 downloads and picks where each file is saved, either through a native Save
 * As dialog or automatically as a unique name in the suggested folder, and shows each download as
 * an info bar in a shared StackPanel. CreateBarHost builds that panel and Attach hooks one
 * CoreWebView2 to it. StartingAsync holds a deferral while it settles the path, and then Track
 * follows the download's progress and state events to update its bar. At most three bars are kept,
 * the oldest evicted first, and a finished download's bar offers links to open the file or show it
 * in its folder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Thickness = Microsoft.UI.Xaml.Thickness;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using Window = Microsoft.UI.Xaml.Window;

namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>
/// Saves WebView2 downloads and shows their progress in info bars.
/// </summary>
internal sealed class DesktopDownloads(Func<bool> askWhereToSave)
{
    /// <summary>
    /// NewBar evicts the oldest bars until fewer than this many remain, so no more than three are
    /// shown at once.
    /// </summary>
    private const int MaximumBars = 3;
    /// <summary>
    /// Consulted again for each download, so the choice between dialog and automatic save can
    /// change between downloads.
    /// </summary>
    private readonly Func<bool> askWhereToSave = askWhereToSave;

    /// <summary>
    /// Bars stack from the bottom of whatever holds this panel, 8 pixels apart.
    /// </summary>
    internal static StackPanel CreateBarHost() => new()
    {
        VerticalAlignment = VerticalAlignment.Bottom,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Margin = new Thickness(12),
        Spacing = 8,
    };

    internal void Attach(CoreWebView2 core, Func<Window?> owner, StackPanel bars)
    {
        // Each call adds another handler, so call this once per CoreWebView2 or each download is
        // handled twice.
        core.DownloadStarting += async (_, args) => await StartingAsync(args, owner, bars);
    }

    private async Task StartingAsync(CoreWebView2DownloadStartingEventArgs args, Func<Window?> owner, StackPanel bars)
    {
        // The deferral keeps WebView2 waiting for ResultFilePath or Cancel until it is disposed
        // when the method ends, on every path including the early return and the catch.
        using var deferral = args.GetDeferral();
        // Marks the download as handled here, so WebView2's own download UI does not take over.
        args.Handled = true;
        try
        {
            var suggested = args.ResultFilePath;
            var folder = Path.GetDirectoryName(suggested);
            // A suggested path with no directory falls back to the Downloads folder under the user
            // profile.
            if (string.IsNullOrWhiteSpace(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var name = DesktopDownloadNames.SafeFileName(Path.GetFileName(suggested));

            string target;
            if (askWhereToSave())
            {
                // Lets the event callback return to WebView2 before the modal dialog blocks the
                // thread, and the deferral keeps the download waiting meanwhile.
                await Task.Yield();
                // Null means the dialog was dismissed or failed, which cancels the download with
                // no bar.
                if (PickSavePath(owner(), folder, name) is not { } chosen)
                {
                    args.Cancel = true;
                    return;
                }
                target = chosen;
            }
            else
            {
                // Does nothing if the folder exists, and makes sure it is there before UniquePath
                // picks a name inside it.
                Directory.CreateDirectory(folder);
                target = DesktopDownloadNames.UniquePath(folder, name);
            }
            // Assigning the path before the deferral completes is what sends the download to the
            // chosen file.
            args.ResultFilePath = target;
            Track(args.DownloadOperation, target, bars);
        }
        catch (Exception)
        {
            // Any failure, in the dialog, folder creation or naming, cancels the download and
            // shows a separate error bar.
            args.Cancel = true;
            ShowError(bars, "Nie udało się rozpocząć pobierania pliku. Spróbuj ponownie.");
        }
    }

    private static void Track(CoreWebView2DownloadOperation operation, string target, StackPanel bars)
    {
        var name = Path.GetFileName(target);
        var bar = NewBar(bars, $"Pobieranie: {name}", InfoBarSeverity.Informational);
        var cancel = new HyperlinkButton { Content = "Anuluj" };
        cancel.Click += (_, _) =>
        {
            // Any exception from Cancel is ignored and the bar stays as it is.
            try { operation.Cancel(); }
            catch (Exception) { }
        };
        bar.Content = cancel;

        // Held separately for each download; starting at -1 means the first known percentage is
        // always shown.
        int lastPercent = -1;
        operation.BytesReceivedChanged += (_, _) =>
        {
            var total = operation.TotalBytesToReceive;
            // When the total size is unknown, the bar's message stays empty.
            if (total <= 0)
                return;
            // For example, 512 of 2048 bytes gives 51200 / 2048 = 25, shown as "25%"; integer
            // division truncates and Min caps it at 100.
            var percent = (int)Math.Min(100, operation.BytesReceived * 100 / total);
            // An unchanged percentage skips the UI update.
            if (percent == lastPercent)
                return;
            lastPercent = percent;
            bar.Message = $"{percent}%";
        };
        operation.StateChanged += (_, _) =>
        {
            if (operation.State == CoreWebView2DownloadState.Interrupted)
            {
                // A cancel by the user, including the bar's own cancel link, just removes the bar.
                if (operation.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled)
                {
                    Remove(bars, bar);
                    return;
                }
                bar.Title = $"Nie udało się pobrać: {name}";
                bar.Message = Reason(operation.InterruptReason);
                bar.Severity = InfoBarSeverity.Error;
                // Drops the cancel link, since a failed download cannot be cancelled.
                bar.Content = null;
                return;
            }
            if (operation.State == CoreWebView2DownloadState.Completed)
            {
                // Prefers the operation's final path and falls back to the target set at start if
                // that is empty.
                var path = string.IsNullOrEmpty(operation.ResultFilePath) ? target : operation.ResultFilePath;
                bar.Title = $"Pobrano: {Path.GetFileName(path)}";
                bar.Message = string.Empty;
                bar.Severity = InfoBarSeverity.Success;
                bar.Content = Actions(path, bar, bars);
            }
        };
    }

    /// <summary>
    /// Builds a horizontal row with two links, open and show in folder, separated by a dot.
    /// </summary>
    private static StackPanel Actions(string path, InfoBar bar, StackPanel bars)
    {
        var open = new HyperlinkButton { Content = "Otwórz" };
        open.Click += (_, _) =>
        {
            try
            {
                // UseShellExecute hands the file to its associated program.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
                // The bar is removed only after the process has started, so on failure it stays to
                // show the warning.
                Remove(bars, bar);
            }
            catch (Exception)
            {
                // The message depends on whether the file still exists: if it does, no program
                // could open it, and otherwise it was moved or deleted.
                bar.Message = File.Exists(path) ? "Brak programu do otwarcia tego pliku." : "Pliku już nie ma w tym miejscu.";
                bar.Severity = InfoBarSeverity.Warning;
            }
        };
        var reveal = new HyperlinkButton { Content = "Pokaż w folderze" };
        reveal.Click += (_, _) =>
        {
            try
            {
                // Explorer's /select switch opens the folder with the file highlighted, and the
                // quotes keep paths with spaces whole.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                {
                    UseShellExecute = true,
                })?.Dispose();
                Remove(bars, bar);
            }
            catch (Exception)
            { bar.Message = "Nie udało się otworzyć folderu."; }
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        actions.Children.Add(open);
        actions.Children.Add(new TextBlock { Text = "·", VerticalAlignment = VerticalAlignment.Center });
        actions.Children.Add(reveal);
        return actions;
    }

    /// <summary>
    /// Unlisted interrupt reasons get a generic message asking to try again.
    /// </summary>
    private static string Reason(CoreWebView2DownloadInterruptReason reason) => reason switch
    {
        CoreWebView2DownloadInterruptReason.FileNoSpace => "Za mało miejsca na dysku.",
        CoreWebView2DownloadInterruptReason.FileAccessDenied => "Brak dostępu do wybranego folderu. Wybierz inne miejsce.",
        CoreWebView2DownloadInterruptReason.FileNameTooLong => "Za długa nazwa lub ścieżka pliku.",
        CoreWebView2DownloadInterruptReason.FileTooLarge => "Plik jest za duży dla tego dysku.",
        CoreWebView2DownloadInterruptReason.FileMalicious
            or CoreWebView2DownloadInterruptReason.FileBlockedByPolicy
            or CoreWebView2DownloadInterruptReason.FileSecurityCheckFailed => "Windows zablokował zapis tego pliku.",
        CoreWebView2DownloadInterruptReason.NetworkFailed
            or CoreWebView2DownloadInterruptReason.NetworkTimeout
            or CoreWebView2DownloadInterruptReason.NetworkDisconnected
            or CoreWebView2DownloadInterruptReason.NetworkServerDown =>
                "Przerwane połączenie. Sprawdź internet i pobierz ponownie.",
        CoreWebView2DownloadInterruptReason.ServerForbidden
            or CoreWebView2DownloadInterruptReason.ServerUnauthorized =>
                "Brak dostępu do pliku. Zaloguj się ponownie i spróbuj jeszcze raz.",
        CoreWebView2DownloadInterruptReason.ServerBadContent => "Pliku nie ma już na serwerze.",
        _ => "Spróbuj pobrać plik ponownie.",
    };

    private static InfoBar NewBar(StackPanel bars, string title, InfoBarSeverity severity)
    {
        var bar = new InfoBar
        {
            Title = title,
            Severity = severity,
            IsOpen = true,
            IsClosable = true,
        };
        // Closing a bar with its close button takes it out of the panel.
        bar.Closed += (_, _) => bars.Children.Remove(bar);
        // With three bars present, the one at index 0 is removed before the fourth is added.
        while (bars.Children.Count >= MaximumBars)
            bars.Children.RemoveAt(0);
        bars.Children.Add(bar);
        return bar;
    }

    private static void ShowError(StackPanel bars, string message)
    {
        NewBar(bars, "Pobieranie", InfoBarSeverity.Error).Message = message;
    }

    private static void Remove(StackPanel bars, InfoBar bar) => bars.Children.Remove(bar);

    /// <summary>
    /// Returns false when the user cancels or the dialog fails.
    /// </summary>
    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetSaveFileNameW(ref OpenFileName dialog);

    /// <summary>
    /// Field order and types follow the native OPENFILENAMEW layout, and lStructSize is set from
    /// Marshal.SizeOf, so fields must not be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public string lpstrFilter;
        public IntPtr lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public IntPtr lpstrFile;
        public int nMaxFile;
        public IntPtr lpstrFileTitle;
        public int nMaxFileTitle;
        public string lpstrInitialDir;
        public string lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string lpstrDefExt;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public IntPtr lpTemplateName;
        public IntPtr pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    /// <summary>
    /// Flags ask to confirm overwrites, hide the read-only box, keep the current directory, require
    /// an existing path, and use the Explorer-style dialog.
    /// </summary>
    private const int OfnOverwritePrompt = 0x2;
    private const int OfnHideReadOnly = 0x4;
    private const int OfnNoChangeDir = 0x8;
    private const int OfnPathMustExist = 0x800;
    private const int OfnExplorer = 0x00080000;
    /// <summary>
    /// Counted in UTF-16 characters, so the buffer below takes twice as many bytes.
    /// </summary>
    private const int MaximumPath = 32768;

    private static string? PickSavePath(Window? owner, string folder, string fileName)
    {
        var (filter, extension) = DesktopDownloadNames.SaveDialogFilter(fileName);
        // An unmanaged buffer is needed because the dialog writes the chosen path into lpstrFile,
        // and the finally block frees it.
        var pointer = Marshal.AllocHGlobal(MaximumPath * 2);
        try
        {
            // The name plus a terminator fills in the dialog's file name box, and the copy is
            // capped at the buffer's length.
            var buffer = (fileName + "\0").ToCharArray();
            Marshal.Copy(buffer, 0, pointer, Math.Min(buffer.Length, MaximumPath));
            var dialog = new OpenFileName
            {
                lStructSize = Marshal.SizeOf<OpenFileName>(),
                hwndOwner = owner is not null ? WindowNative.GetWindowHandle(owner) : IntPtr.Zero,
                lpstrFilter = filter,
                nFilterIndex = 1,
                lpstrFile = pointer,
                nMaxFile = MaximumPath,
                lpstrInitialDir = Directory.Exists(folder) ? folder : null,
                lpstrTitle = "Zapisz jako",
                Flags = OfnOverwritePrompt | OfnHideReadOnly | OfnNoChangeDir | OfnPathMustExist | OfnExplorer,
                lpstrDefExt = extension,
            };
            // A false result becomes null, which makes StartingAsync cancel the download.
            if (!GetSaveFileNameW(ref dialog))
                return null;
            // Reads back the null-terminated path that the dialog wrote into the buffer.
            var chosen = Marshal.PtrToStringUni(pointer);
            return string.IsNullOrWhiteSpace(chosen) ? null : chosen;
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }
}
