using Avalonia;
using Avalonia.Controls;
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
using EvneVio.Core.Services;
using EvneVio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

namespace EvneVio.Views;

public partial class MainWindow : Window
{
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

    private IValueConverter? FindConverter(string key) => this.FindResource(key) as IValueConverter;
}
