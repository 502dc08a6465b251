/*
 * Gives views a single binding root; each property reads the shared instance from AppServices on
 * every access.
 */
using ZenreRia.Helpers;
using ZenreRia.Services;

namespace ZenreRia.ViewModels;

public sealed class RootViewModel
{
    public PlayerViewModel Player => AppServices.Player;

    public LibraryViewModel Library => AppServices.Library;

    public CloudViewModel Cloud => AppServices.Cloud;

    public PromoBannerViewModel Promo => AppServices.Promo;
}
