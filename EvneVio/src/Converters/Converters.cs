/*
 * Avalonia binding converters that turn view-model flags and strings into brushes and bitmaps for
 * the launcher's cards, tabs, alert strip and header. Five of them expose a shared static Instance
 * for XAML to reference; the two tab converters have none, so XAML has to create them itself. None
 * convert back: the single-value ones throw NotSupportedException from ConvertBack, and the
 * multi-value ones have no ConvertBack at all.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace EvneVio.Converters;

/// <summary>
/// Border of an application card from (IsSelected, IsComingSoon).
/// </summary>
public class AppBorderConverter : IMultiValueConverter
{
    public static readonly AppBorderConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing or non-bool entry counts as false, so while a binding is unresolved (fewer
        // values, or an unset placeholder) the card gets the plain border.
        var isSelected = values.Count > 0 && values[0] is true;
        var isComingSoon = values.Count > 1 && values[1] is true;
        // A selected coming-soon card gets the same brush that StatusColorConverter uses for
        // coming-soon status, not the selected highlight.
        if (isSelected)
            return isComingSoon ? Brush.Parse("#6B7280") : Brush.Parse("#D4AF37");
        return Brush.Parse("#3A3A3A");
    }
}

/// <summary>
/// Colour of an application card's status from (IsReady, IsComingSoon).
/// </summary>
public class StatusColorConverter : IMultiValueConverter
{
    public static readonly StatusColorConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Coming-soon is checked first and wins whatever IsReady says, e.g. (true, true) gives the
        // coming-soon brush.
        if (values.Count > 1 && values[1] is true)
            return Brush.Parse("#6B7280");
        return values.Count > 0 && values[0] is true ? Brush.Parse("#22C55E") : Brush.Parse("#F59E0B");
    }
}

/// <summary>
/// An avares:// image path to a bitmap; null when the asset is absent.
/// </summary>
public class ImagePathConverter : IValueConverter
{
    public static readonly ImagePathConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or empty input returns null before new Uri, which would throw UriFormatException on
        // an empty string; the Image then simply has no source.
        if (value is not string path || string.IsNullOrEmpty(path))
            return null;
        var uri = new Uri(path);
        // Exists guards Open, which throws for a missing asset; each conversion decodes a new
        // Bitmap, and nothing is cached.
        return AssetLoader.Exists(uri) ? new Bitmap(AssetLoader.Open(uri)) : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Background of a content tab button from IsSelected.
/// </summary>
public class TabBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Works in step with TabForegroundConverter on the same IsSelected flag; a non-bool value
    /// counts as unselected.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Brush.Parse("#D4AF37") : Brush.Parse("#252525");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Text colour of a content tab button from IsSelected.
/// </summary>
public class TabForegroundConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Brush.Parse("#0F0F0F") : Brush.Parse("#9CA3AF");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Background of the alert strip from its severity (info, warning, danger).
/// </summary>
public class AlertSeverityConverter : IValueConverter
{
    public static readonly AlertSeverityConverter Instance = new();

    /// <summary>
    /// Matched after ToLowerInvariant, so 'Danger' and 'DANGER' both give the first brush; null, a
    /// non-string, 'info' or any other value falls to the default brush.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as string)?.ToLowerInvariant() switch
        {
            "danger" => Brush.Parse("#EF4444"),
            "warning" => Brush.Parse("#F59E0B"),
            _ => Brush.Parse("#8B7355")
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Horizontal header gradient from two colour strings (start, end).
/// </summary>
public class HeaderGradientConverter : IMultiValueConverter
{
    public static readonly HeaderGradientConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any missing, non-string or unparseable colour gives null, e.g. ('#D4AF37',
        // 'not-a-colour') returns null and the element gets no gradient.
        if (values.Count < 2 || values[0] is not string start || values[1] is not string end
            || !Color.TryParse(start, out var startColor) || !Color.TryParse(end, out var endColor))
            return null;
        // Relative points (0,0) to (1,0) span the element's full width from left to right whatever
        // its size, with the start colour at offset 0 and the end colour at 1.
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops = { new GradientStop(startColor, 0), new GradientStop(endColor, 1) }
        };
    }
}
