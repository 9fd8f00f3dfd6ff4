/*
 * Holds the display state of one launcher card, built from an app definition and a localization
 * service. The constructor fills the localized text, and RefreshLocalizedText can be called again
 * to re-translate it. For coming-soon apps, SetVersion and SetStatus do nothing, so those cards
 * keep the localized coming-soon status and a "--" version.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvneVio.Core.Models;
using EvneVio.Core.Services;

namespace EvneVio.ViewModels;

/// <summary>
/// Represents a single app card in the launcher.
/// </summary>
public partial class AppViewModel : ViewModelBase
{
    private readonly AppDefinition _definition;
    private readonly ILocalizationService _localization;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isReady;

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _version = "--";

    [ObservableProperty]
    private string _statusText = "";

    public AppViewModel(AppDefinition definition, ILocalizationService localization)
    {
        _definition = definition;
        _localization = localization;
        RefreshLocalizedText();
    }

    public AppDefinition Definition => _definition;
    public string Id => _definition.Id;
    public string ImagePath => _definition.ImagePath;
    public bool IsComingSoon => _definition.IsComingSoon;

    public void RefreshLocalizedText()
    {
        Name = _localization.GetString(_definition.NameKey);
        // Only coming-soon apps get their status here; other apps keep the status text last passed
        // to SetStatus, which is not re-translated.
        if (_definition.IsComingSoon)
        {
            StatusText = _localization.GetString("Status.ComingSoon");
            Version = "--";
        }
    }

    public void SetVersion(string version)
    {
        if (!_definition.IsComingSoon)
        {
            // A null or empty version shows as "--", the same as the initial value.
            Version = string.IsNullOrEmpty(version) ? "--" : version;
        }
    }

    public void SetStatus(string status, bool isReady)
    {
        if (!_definition.IsComingSoon)
        {
            StatusText = status;
            IsReady = isReady;
        }
    }
}
