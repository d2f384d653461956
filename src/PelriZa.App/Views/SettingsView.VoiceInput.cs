/*
 * Handles the voice-input part of the settings view: three browse handlers, a link to the
 * whisper.cpp releases page, and a factory for the rows of the Whisper model list. Each browse
 * handler opens a single-file picker on the hosting window and, on success, writes the chosen
 * local path to one SettingsViewModel property and to the matching text box. The row factory
 * builds controls in code whose bindings all use relative paths, so each row follows whatever
 * model item the list sets as its DataContext. Brushes come through BindResource as dynamic
 * resources, so rows follow resource changes after they are built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using System;
using System.Diagnostics;

namespace PelriZa.App.Views;

/// <summary>
/// 設定画面。左側にセクションナビ、右側にコンテンツを並べる2カラムレイアウト。
/// </summary>
public partial class SettingsView : UserControl
{
    // ─────────────────────────────────────────────
    // パス参照 TextBox の「参照…」ボタン
    // ─────────────────────────────────────────────

    /// <summary>
    /// ffmpeg.exe のパスを参照 TextBox に設定するためのファイルピッカーを開く。
    /// </summary>
    private async void OnBrowseFFmpegClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The picker is reached through the hosting Window's StorageProvider; if the view is not
        // inside a Window, the click does nothing.
        if (TopLevel.GetTopLevel(this) is not Window window) return;

        // With AllowMultiple off, the result holds one item or is empty when the user cancels.
        var files = await window.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Locate ffmpeg.exe",
            AllowMultiple = false
        });

        // The view model is this view's DataContext (the window's is the main view model), read
        // after the await. If the picker is cancelled, the item has no local path, or there is no
        // SettingsViewModel, nothing is written. Otherwise the path goes to both the view model
        // and the text box.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path &&
            DataContext is ViewModels.SettingsViewModel vm)
        {
            // The view model property and the text box are both assigned here, so the box shows
            // the new path at once.
            vm.FFmpegPath = path;
            FFmpegBox.Text = path;
        }
    }

    /// <summary>
    /// ffmpeg-downloader.exe のパスを参照 TextBox に設定するためのファイルピッカーを開く。
    /// </summary>
    private async void OnBrowseDownloaderClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window window) return;

        // Same picker flow as the ffmpeg handler, with only the title and the target differing.
        var files = await window.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Locate ffmpeg-downloader.exe",
            AllowMultiple = false
        });

        // Same rule as the ffmpeg picker: a cancelled pick, a non-local item or a view without a
        // SettingsViewModel writes nothing.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path &&
            DataContext is ViewModels.SettingsViewModel vm)
        {
            // Fills the downloader path, kept apart from the ffmpeg path above.
            vm.FFmpegDownloaderPath = path;
            DownloaderBox.Text = path;
        }
    }

    /// <summary>
    /// whisper-cli.exe のパスを参照 TextBox に設定するためのファイルピッカーを開く。
    /// </summary>
    private async void OnBrowseCliPathClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window window) return;

        // Same picker flow again, this time for the whisper-cli executable.
        var files = await window.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Locate whisper-cli.exe",
            AllowMultiple = false
        });

        // Same rule as the ffmpeg picker: a cancelled pick, a non-local item or a view without a
        // SettingsViewModel writes nothing.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path &&
            DataContext is ViewModels.SettingsViewModel vm)
        {
            vm.WhisperCliPath = path;
            CliPathBox.Text = path;
        }
    }

    /// <summary>
    /// whisper-cli 未検出時に GitHub releases ページをシステムブラウザで開く。
    /// </summary>
    private void OnOpenReleasesClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // UseShellExecute hands the address to the operating system's default handler; any
        // exception from that start falls through to the xdg-open attempt.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://github.com/ggml-org/whisper.cpp/releases",
                UseShellExecute = true
            });
        }
        catch
        {
            // Linux ではシェル経由で起動
            try
            {
                // Here xdg-open is started directly with the address as its argument; if this also
                // throws, the empty catch swallows it and the click shows no error.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "xdg-open",
                    Arguments = "https://github.com/ggml-org/whisper.cpp/releases",
                    UseShellExecute = false
                });
            }
            catch { }
        }
    }

    // ─────────────────────────────────────────────
    // Whisper モデル一覧の行テンプレート
    // ─────────────────────────────────────────────

    /// <summary>
    /// Whisper モデル1行分(選択ラジオ・名前とサイズ・ダウンロード状態・削除ボタン)を組み立てる。
    /// </summary>
    internal static Control CreateWhisperModelItem()
    {
        // The Border is the row's root and the returned control; the factory keeps no per-item
        // state, so one call builds one row.
        var border = new Border
        {
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 2, 0, 2),
            BorderThickness = new Thickness(1.5)
        };
        BindResource(border, Border.BackgroundProperty, "SurfaceBackground");
        // IsActive is passed through the ThemeOptionBorder converter to pick the row's border
        // brush, so the active model's row can be outlined differently.
        border.Bind(Border.BorderBrushProperty, new Binding("IsActive")
        {
            Converter = ViewModels.SettingsViewModel.ThemeOptionBorder
        });

        // Four columns: radio (auto), name (star, takes the leftover width), status (auto) and
        // delete button (auto); the radio stays in column 0 by default.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        border.Child = grid;

        // 選択ラジオ
        var radio = new RadioButton
        {
            GroupName = "WhisperModel",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // OneWay means the check mark only mirrors IsActive; a click runs SelectCommand instead of
        // writing back, and the shared GroupName keeps one row checked across the list.
        radio.Bind(RadioButton.IsCheckedProperty, new Binding("IsActive") { Mode = BindingMode.OneWay });
        radio.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        grid.Children.Add(radio);

        // モデル名とサイズ
        var namePanel = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(namePanel, 1);
        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        BindResource(nameText, TextBlock.ForegroundProperty, "PrimaryText");
        // Two spaces separate the parts, so DisplayName "base" and SizeLabel "142 MB" show as
        // "base  (142 MB)".
        var nameBinding = new MultiBinding { StringFormat = "{0}  ({1})" };
        nameBinding.Bindings.Add(new Binding { Path = "DisplayName" });
        nameBinding.Bindings.Add(new Binding { Path = "SizeLabel" });
        nameText.Bind(TextBlock.TextProperty, nameBinding);
        namePanel.Children.Add(nameText);
        grid.Children.Add(namePanel);

        // ダウンロード状態
        var statusPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        Grid.SetColumn(statusPanel, 2);

        // The status column depends on two flags: IsDownloaded shows this label, not downloaded
        // shows the Download button, and IsDownloading shows the progress panel beside a disabled
        // button.
        var readyText = new TextBlock
        {
            Text = "✓ Ready",
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF22C55E)),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        readyText.Bind(Visual.IsVisibleProperty, new Binding("IsDownloaded"));
        statusPanel.Children.Add(readyText);

        var downloadButton = new Button
        {
            Content = "Download",
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 11,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center
        };
        downloadButton.Bind(Button.CommandProperty, new Binding("DownloadCommand"));
        // The leading "!" in the path negates the bool, so this is the inverse of the ready
        // label's visibility.
        downloadButton.Bind(Visual.IsVisibleProperty, new Binding("!IsDownloaded"));
        // The button stays visible during a download but cannot be pressed again until
        // IsDownloading clears.
        downloadButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsDownloading"));
        BindResource(downloadButton, Button.BackgroundProperty, "AccentBrush");
        BindResource(downloadButton, Button.ForegroundProperty, "AccentText");
        statusPanel.Children.Add(downloadButton);

        var progressPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        progressPanel.Bind(Visual.IsVisibleProperty, new Binding("IsDownloading"));

        // The bar's range is 0 to 1, so DownloadProgress is read as a fraction, not a percentage.
        var progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Width = 80,
            Height = 4,
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Center
        };
        progressBar.Bind(ProgressBar.ValueProperty, new Binding("DownloadProgress"));
        progressPanel.Children.Add(progressBar);

        var progressText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(progressText, TextBlock.ForegroundProperty, "MutedText");
        // P0 turns the same fraction into a whole percent, so 0.456 shows as about 46 percent,
        // with the sign placed by the current culture.
        progressText.Bind(TextBlock.TextProperty, new Binding("DownloadProgress") { StringFormat = "{0:P0}" });
        progressPanel.Children.Add(progressText);

        statusPanel.Children.Add(progressPanel);
        grid.Children.Add(statusPanel);

        // 削除ボタン
        var deleteButton = new Button
        {
            Content = "×",
            Background = new ImmutableSolidColorBrush(Colors.Transparent),
            FontSize = 14,
            Padding = new Thickness(4, 0, 4, 0),
            Width = 24,
            Height = 24,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Column 3 is the last auto column, keeping the delete button flush right.
        Grid.SetColumn(deleteButton, 3);
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        // The delete button appears only for a downloaded model and, like Download, is disabled
        // while IsDownloading is true.
        deleteButton.Bind(Visual.IsVisibleProperty, new Binding("IsDownloaded"));
        deleteButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsDownloading"));
        BindResource(deleteButton, Button.ForegroundProperty, "MutedText");
        ToolTip.SetTip(deleteButton, "Delete downloaded model");
        grid.Children.Add(deleteButton);

        // The returned root already holds every child, so the caller only needs to set the
        // DataContext.
        return border;
    }

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // A DynamicResourceExtension binding resolves the key from the target's resource scope
        // once it is in the tree and keeps following later changes to that resource.
        target.Bind(property, new DynamicResourceExtension(key));
    }
}
