/*
 * View model for one content tab: a fixed id and title, a selection flag, and a factory that
 * produces the tab's HTML.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvneVio.ViewModels;

/// <summary>
/// A content tab whose HTML is generated on demand.
/// </summary>
public partial class ContentTab : ViewModelBase
{
    private readonly Func<Task<string>> _html;

    public string Id { get; }

    public string Title { get; }

    [ObservableProperty]
    private bool _isSelected;

    public ContentTab(string id, string title, Func<Task<string>> html, bool isSelected)
    {
        Id = id;
        Title = title;
        _html = html;
        _isSelected = isSelected;
    }

    /// <summary>
    /// Runs the factory on every call; nothing is cached.
    /// </summary>
    public Task<string> GenerateHtmlAsync() => _html();
}
