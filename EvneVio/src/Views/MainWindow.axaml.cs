/*
 * Keeps the main window alive in the system tray: closing the window hides it, and only the flag
 * set by the tray's Exit item lets a close go through before the desktop lifetime is shut down.
 * The constructor builds the item and panel templates in code, subscribes to language changes so
 * the tray labels follow the current language, creates the tray icon, and hooks Closing and
 * DataContextChanged. When a main view model arrives, its launcher gets the folder-picker
 * delegate. Tab buttons take their command from the window's DataContext and their colours from
 * IsSelected through converters found in resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using EvneVio.Core.Services;
using EvneVio.ViewModels;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EvneVio.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EvneVio.Views;

public partial class MainWindow : Window
{
    private TrayIcon? _trayIcon;
    /// <summary>
    /// While false, OnWindowClosing cancels every close request and hides the window instead.
    /// </summary>
    private bool _isExiting;
    private ILocalizationService? _localization;
    /// <summary>
    /// Kept so UpdateTrayMenuText can relabel the existing tray items when the language changes.
    /// </summary>
    private NativeMenuItem? _showItem;
    private NativeMenuItem? _exitItem;

    public MainWindow()
    {
        InitializeComponent();
        LanguageSelector.ItemTemplate = CreateTextItemTemplate();
        TabsList.ItemsPanel = CreateTabsPanelTemplate();
        TabsList.ItemTemplate = CreateTabButtonTemplate();

        // Get localization service and subscribe to language changes
        _localization = App.Services?.GetService<ILocalizationService>();
        // If App.Services is null or has no localization service, the tray keeps its English
        // fallback text and is never relabelled.
        if (_localization != null)
        {
            _localization.LanguageChanged += OnLanguageChanged;
        }

        // Must run after _localization is assigned, because it reads the service for the first
        // labels.
        InitializeTrayIcon();

        // Handle window closing to minimize to tray instead
        Closing += OnWindowClosing;

        // Wire up the folder picker callback to the ViewModel
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Runs on each DataContext change; a context of another type leaves any earlier callback on
    /// the old view model untouched.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.Launcher.FolderPickerCallback = ShowFolderPickerAsync;
        }
    }

    /// <summary>
    /// Returns suggestedPath unchanged when no storage provider exists, null when the user cancels,
    /// and otherwise the local path of the chosen folder, which can itself be null for a non-local
    /// folder.
    /// </summary>
    private async Task<string?> ShowFolderPickerAsync(string suggestedPath)
    {
        var topLevel = GetTopLevel(this);
        if (topLevel?.StorageProvider == null)
        {
            return suggestedPath;
        }

        var title = _localization?.GetString("Dialog.SelectInstallPath") ?? "Select Installation Folder";

        IStorageFolder? startLocation = null;
        if (!string.IsNullOrEmpty(suggestedPath))
        {
            try
            {
                // On failure startLocation stays null and the picker opens at its default
                // location.
                startLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(suggestedPath);
            }
            catch
            {
                // Ignore if we can't get the suggested folder
            }
        }

        var options = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = startLocation
        };

        var result = await topLevel.StorageProvider.OpenFolderPickerAsync(options);
        if (result.Count > 0)
        {
            // AllowMultiple is false, so the first entry is the only one.
            return result[0].TryGetLocalPath();
        }

        return null;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        UpdateTrayMenuText();
    }

    private void UpdateTrayMenuText()
    {
        if (_localization == null)
        {
            return;
        }

        if (_showItem != null)
        {
            _showItem.Header = _localization.GetString("Tray.Show");
        }

        if (_exitItem != null)
        {
            _exitItem.Header = _localization.GetString("Tray.Exit");
        }

        if (_trayIcon != null)
        {
            _trayIcon.ToolTipText = _localization.GetString("Tray.Tooltip");
        }
    }

    private void InitializeTrayIcon()
    {
        var menu = new NativeMenu();

        // Get localized strings
        var showText = _localization?.GetString("Tray.Show") ?? "Show";
        var exitText = _localization?.GetString("Tray.Exit") ?? "Exit";
        var tooltipText = _localization?.GetString("Tray.Tooltip") ?? "EvneVio";

        // Show option
        _showItem = new NativeMenuItem(showText);
        _showItem.Click += (_, _) => ShowWindow();
        menu.Add(_showItem);

        menu.Add(new NativeMenuItemSeparator());

        // Exit option
        _exitItem = new NativeMenuItem(exitText);
        _exitItem.Click += (_, _) => ExitApplication();
        menu.Add(_exitItem);

        // IsVisible is set to true so the icon appears as soon as the window is constructed.
        _trayIcon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://EvneVio/Assets/Images/midetec.ico"))),
            ToolTipText = tooltipText,
            Menu = menu,
            IsVisible = true
        };

        _trayIcon.Clicked += (_, _) => ShowWindow();
    }

    /// <summary>
    /// Show alone would not undo a minimize; setting Normal restores it and Activate brings it to
    /// the front.
    /// </summary>
    private void ShowWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!_isExiting)
        {
            e.Cancel = true;
            Hide();
        }
    }

    private void ExitApplication()
    {
        // Set before Shutdown so that any Closing raised while the application shuts down is not
        // cancelled.
        _isExiting = true;

        // Unsubscribe from language changed to avoid memory leaks
        if (_localization != null)
        {
            _localization.LanguageChanged -= OnLanguageChanged;
        }

        // Dispose tray icon before shutting down
        _trayIcon?.Dispose();
        _trayIcon = null;

        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    /// <summary>
    /// Each item is expected to expose DisplayName; the path is resolved on the item at run time.
    /// </summary>
    private static FuncDataTemplate<object> CreateTextItemTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return textBlock;
        });

    private static FuncTemplate<Panel?> CreateTabsPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        });

    /// <summary>
    /// Not static because the converters are looked up in this window's resources.
    /// </summary>
    private FuncDataTemplate<object> CreateTabButtonTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 8),
                CornerRadius = new CornerRadius(6),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            button.Bind(ContentControl.ContentProperty, new Binding("Title"));
            // The button's own DataContext is the tab item, so the command is taken from the
            // ancestor Window's DataContext; the path-less binding below passes the tab item
            // itself as the parameter.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectTabCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(Button.BackgroundProperty, new Binding("IsSelected")
            {
                Converter = FindConverter("TabBackgroundConverter")
            });
            button.Bind(Button.ForegroundProperty, new Binding("IsSelected")
            {
                Converter = FindConverter("TabForegroundConverter")
            });
            return button;
        });

    /// <summary>
    /// Yields null when the key is missing or the resource is not a converter, and the binding then
    /// passes IsSelected unconverted.
    /// </summary>
    private IValueConverter? FindConverter(string key) => this.FindResource(key) as IValueConverter;
}
