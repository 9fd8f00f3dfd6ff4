using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using EvneVio.Converters;
using EvneVio.ViewModels;

namespace EvneVio.Views
{
    public partial class MainWindow : Window
    {
        private partial class XamlClosure_2
        {
            // Builds the card shown for one application entry of the items list.
            public static object Build_4(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<MainWindow> context = CreateContext(serviceProvider);

                CompiledBindingExtension ProvideBinding(CompiledBindingExtension binding, object targetProperty)
                {
                    context.ProvideTargetProperty = targetProperty;
                    CompiledBindingExtension provided = binding.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    return provided;
                }

                object ProvideResource(string key, object targetProperty)
                {
                    StaticResourceExtension resource = new StaticResourceExtension(key);
                    context.ProvideTargetProperty = targetProperty;
                    object value = resource.ProvideValue(context);
                    context.ProvideTargetProperty = null;
                    return value;
                }

                // Path through the enclosing ItemsControl's data context (the window's view model).
                CompiledBindingPath ViewModelPath(IPropertyInfo property) =>
                    new CompiledBindingPathBuilder(1)
                        .Ancestor(typeof(ItemsControl), 0)
                        .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                        .TypeCast<MainWindowViewModel>()
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build();

                // Path on the item's own data context.
                CompiledBindingPath ItemPath(IPropertyInfo property) =>
                    new CompiledBindingPathBuilder(1)
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build();

                Button button = new Button();
                context.IntermediateRoot = button;
                ((ISupportInitialize)button).BeginInit();
                context.PushParent(button);
                button.Bind(Button.CommandProperty,
                    ProvideBinding(new CompiledBindingExtension(ViewModelPath(XamlIlHelpers.pg())), Button.CommandProperty));
                XamlDynamicSetters.xb(button,
                    ProvideBinding(new CompiledBindingExtension(), Button.CommandParameterProperty));
                button.Background = new ImmutableSolidColorBrush(16777215u);
                button.BorderThickness = new Thickness(0, 0, 0, 0);
                button.Padding = new Thickness(0, 0, 0, 0);
                button.Margin = new Thickness(0, 0, 0, 12);
                button.Cursor = new Cursor(StandardCursorType.Hand);
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;

                Border cardBorder = new Border();
                ((ISupportInitialize)cardBorder).BeginInit();
                button.Content = cardBorder;
                context.PushParent(cardBorder);
                XamlDynamicSetters.wy(cardBorder, ProvideResource("BackgroundLightBrush", Border.BackgroundProperty));
                cardBorder.BorderThickness = new Thickness(2, 2, 2, 2);
                cardBorder.CornerRadius = new CornerRadius(4, 4, 4, 4);
                cardBorder.Padding = new Thickness(8, 8, 8, 8);
                cardBorder.ClipToBounds = true;

                MultiBinding borderBrushBinding = new MultiBinding();
                context.PushParent(borderBrushBinding);
                borderBrushBinding.Converter = (IMultiValueConverter)AppBorderConverter.Instance;
                borderBrushBinding.Bindings.Add(ProvideBinding(
                    new CompiledBindingExtension { Path = ItemPath(XamlIlHelpers.pj()) }, XamlIlHelpers.pm()));
                borderBrushBinding.Bindings.Add(ProvideBinding(
                    new CompiledBindingExtension { Path = ItemPath(XamlIlHelpers.po()) }, XamlIlHelpers.pm()));
                context.PopParent();
                cardBorder.Bind(Border.BorderBrushProperty, borderBrushBinding);

                StackPanel contentPanel = new StackPanel();
                ((ISupportInitialize)contentPanel).BeginInit();
                cardBorder.Child = contentPanel;
                context.PushParent(contentPanel);

                Border imageBorder = new Border();
                ((ISupportInitialize)imageBorder).BeginInit();
                contentPanel.Children.Add(imageBorder);
                context.PushParent(imageBorder);
                imageBorder.CornerRadius = new CornerRadius(4, 4, 4, 4);
                imageBorder.ClipToBounds = true;

                Image image = new Image();
                ((ISupportInitialize)image).BeginInit();
                imageBorder.Child = image;
                context.PushParent(image);
                image.Stretch = Stretch.Uniform;
                image.HorizontalAlignment = HorizontalAlignment.Stretch;
                CompiledBindingExtension imageBinding = new CompiledBindingExtension(ItemPath(XamlIlHelpers.pq()));
                imageBinding.Converter = (IValueConverter)ImagePathConverter.Instance;
                image.Bind(Image.SourceProperty, ProvideBinding(imageBinding, Image.SourceProperty));
                context.PopParent();
                ((ISupportInitialize)image).EndInit();
                context.PopParent();
                ((ISupportInitialize)imageBorder).EndInit();

                StackPanel detailsPanel = new StackPanel();
                ((ISupportInitialize)detailsPanel).BeginInit();
                contentPanel.Children.Add(detailsPanel);
                context.PushParent(detailsPanel);
                detailsPanel.Margin = new Thickness(0, 10, 0, 0);
                detailsPanel.Spacing = 2;

                StackPanel firstRow = new StackPanel();
                ((ISupportInitialize)firstRow).BeginInit();
                detailsPanel.Children.Add(firstRow);
                context.PushParent(firstRow);
                firstRow.Orientation = Orientation.Horizontal;
                firstRow.Spacing = 4;

                TextBlock firstLabel = new TextBlock();
                ((ISupportInitialize)firstLabel).BeginInit();
                firstRow.Children.Add(firstLabel);
                context.PushParent(firstLabel);
                firstLabel.Bind(TextBlock.TextProperty,
                    ProvideBinding(new CompiledBindingExtension(ViewModelPath(XamlIlHelpers.pt())), TextBlock.TextProperty));
                firstLabel.FontSize = 10;
                XamlDynamicSetters.xa(firstLabel, ProvideResource("TextMutedBrush", TextBlock.ForegroundProperty));
                context.PopParent();
                ((ISupportInitialize)firstLabel).EndInit();

                TextBlock firstValue = new TextBlock();
                ((ISupportInitialize)firstValue).BeginInit();
                firstRow.Children.Add(firstValue);
                context.PushParent(firstValue);
                firstValue.Bind(TextBlock.TextProperty,
                    ProvideBinding(new CompiledBindingExtension(ItemPath(XamlIlHelpers.pw())), TextBlock.TextProperty));
                firstValue.FontSize = 10;
                XamlDynamicSetters.xa(firstValue, ProvideResource("TextSecondaryBrush", TextBlock.ForegroundProperty));
                context.PopParent();
                ((ISupportInitialize)firstValue).EndInit();

                context.PopParent();
                ((ISupportInitialize)firstRow).EndInit();

                StackPanel statusRow = new StackPanel();
                ((ISupportInitialize)statusRow).BeginInit();
                detailsPanel.Children.Add(statusRow);
                context.PushParent(statusRow);
                statusRow.Orientation = Orientation.Horizontal;
                statusRow.Spacing = 4;

                TextBlock statusLabel = new TextBlock();
                ((ISupportInitialize)statusLabel).BeginInit();
                statusRow.Children.Add(statusLabel);
                context.PushParent(statusLabel);
                statusLabel.Bind(TextBlock.TextProperty,
                    ProvideBinding(new CompiledBindingExtension(ViewModelPath(XamlIlHelpers.pz())), TextBlock.TextProperty));
                statusLabel.FontSize = 10;
                XamlDynamicSetters.xa(statusLabel, ProvideResource("TextMutedBrush", TextBlock.ForegroundProperty));
                context.PopParent();
                ((ISupportInitialize)statusLabel).EndInit();

                TextBlock statusValue = new TextBlock();
                ((ISupportInitialize)statusValue).BeginInit();
                statusRow.Children.Add(statusValue);
                context.PushParent(statusValue);
                statusValue.Bind(TextBlock.TextProperty,
                    ProvideBinding(new CompiledBindingExtension(ItemPath(XamlIlHelpers.qc())), TextBlock.TextProperty));
                statusValue.FontSize = 10;

                MultiBinding statusBrushBinding = new MultiBinding();
                context.PushParent(statusBrushBinding);
                statusBrushBinding.Converter = (IMultiValueConverter)StatusColorConverter.Instance;
                statusBrushBinding.Bindings.Add(ProvideBinding(
                    new CompiledBindingExtension { Path = ItemPath(XamlIlHelpers.qf()) }, XamlIlHelpers.pm()));
                statusBrushBinding.Bindings.Add(ProvideBinding(
                    new CompiledBindingExtension { Path = ItemPath(XamlIlHelpers.po()) }, XamlIlHelpers.pm()));
                context.PopParent();
                statusValue.Bind(TextBlock.ForegroundProperty, statusBrushBinding);
                context.PopParent();
                ((ISupportInitialize)statusValue).EndInit();

                context.PopParent();
                ((ISupportInitialize)statusRow).EndInit();
                context.PopParent();
                ((ISupportInitialize)detailsPanel).EndInit();
                context.PopParent();
                ((ISupportInitialize)contentPanel).EndInit();
                context.PopParent();
                ((ISupportInitialize)cardBorder).EndInit();
                context.PopParent();
                ((ISupportInitialize)button).EndInit();
                return button;
            }
        }
    }
}
