using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvneVio.Core.Catalog;
using EvneVio.Core.Models;
using EvneVio.Core.Services;
using EvneVio.Core.Update;
using EvneVio.Core.Update.Velopack;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NuGet.Versioning;
using Velopack;

namespace EvneVio.ViewModels;

/// <summary>
/// View model for the main launcher window.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
}
