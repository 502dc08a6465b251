/*
 * Loads one promotional banner from the cloud client and exposes it for binding, with fallbacks.
 * The banner stays hidden unless it is enabled, a default title replaces a blank one, subtitle and
 * button text are empty when absent, and the accent colour is chosen from its theme.
 */
using System.Windows.Media;
using ZenreRia.Helpers;
using ZenreRia.Services;

namespace ZenreRia.ViewModels;

public sealed class PromoBannerViewModel : BindableBase
{
    private readonly CloudClient _client;
    private PromoBanner? _banner;

    public PromoBannerViewModel(CloudClient client) => _client = client;

    public async Task LoadAsync()
    {
        // Every derived property is raised after the fetch because they all read _banner.
        _banner = await _client.FetchPromoBannerAsync();
        RaisePropertyChanged(nameof(Visible));
        RaisePropertyChanged(nameof(Title));
        RaisePropertyChanged(nameof(Subtitle));
        RaisePropertyChanged(nameof(HasSubtitle));
        RaisePropertyChanged(nameof(ButtonText));
        RaisePropertyChanged(nameof(HasButton));
        RaisePropertyChanged(nameof(AccentBrush));
    }

    public bool Visible => _banner?.Enabled == true;
    public string Title => string.IsNullOrWhiteSpace(_banner?.Title) ? "推广活动" : _banner!.Title!;
    public string Subtitle => _banner?.Subtitle ?? string.Empty;
    public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);
    public string ButtonText => _banner?.Button ?? string.Empty;
    public bool HasButton => !string.IsNullOrWhiteSpace(ButtonText);

    public Brush AccentBrush => CreateAccent(_banner?.Theme);

    public void OpenLink() => ZenreRia.Views.SpaceWindow.OpenLink(_banner?.Link);

    private static Brush CreateAccent(string? theme)
    {
        // A null theme falls back to "gold". Any theme other than blue, violet or purple, for
        // example "Red", gets the same default colour.
        var color = (theme ?? "gold").ToLowerInvariant() switch
        {
            "blue" => Color.FromRgb(0x6E, 0x9B, 0xFF),
            "violet" or "purple" => Color.FromRgb(0x8A, 0x6B, 0xF0),
            _ => Color.FromRgb(0xE8, 0xB8, 0x4B),
        };

        var brush = new SolidColorBrush(color);
        // Frozen so the brush is immutable and usable from any thread; a new brush is built on
        // each read of AccentBrush.
        brush.Freeze();
        return brush;
    }
}
