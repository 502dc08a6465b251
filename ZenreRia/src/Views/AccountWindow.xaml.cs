/*
 * Shows one shared account window that switches between a sign-in panel and a signed-in profile
 * panel. It reads all state from AppServices.Cloud and re-renders when login, user or membership
 * change. It disables itself while the view model is busy and forwards every action to that view
 * model.
 */
using System.ComponentModel;
using System.Windows;
using ZenreRia.Helpers;
using ZenreRia.Services;
using ZenreRia.ViewModels;

namespace ZenreRia.Views;

/// <summary>
/// 账号：未登录时邮箱验证码登录；已登录时显示资料、会员状态、云空间用量，兑换卡密与退出登录。
/// 跟随 CloudViewModel 的属性变化刷新。全应用共用一个窗口。
/// </summary>
public partial class AccountWindow : Window
{
    private static AccountWindow? _shared;

    public static void Open()
    {
        if (_shared is not null)
        {
            _shared.Activate();
            return;
        }
        _shared = new AccountWindow { Owner = Application.Current.MainWindow };
        // Clears the shared slot only if the closing window is still the stored one, so the next
        // Open creates a fresh window.
        _shared.Closed += (s, _) => { if (_shared == s) _shared = null; };
        _shared.Show();
    }

    private AccountWindow()
    {
        InitializeComponent();
        AppServices.Cloud.PropertyChanged += OnCloudChanged;
        // Unsubscribing on close stops the long-lived view model from holding this window and
        // re-rendering it after it is gone.
        Closed += (_, _) => AppServices.Cloud.PropertyChanged -= OnCloudChanged;
        Loaded += async (_, _) => await RenderAsync();
    }

    private async void OnCloudChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CloudViewModel.IsLoggedIn) or nameof(CloudViewModel.CurrentUser) or nameof(CloudViewModel.IsMember))
            await RenderAsync();
        else if (e.PropertyName == nameof(CloudViewModel.Busy))
            IsEnabled = !AppServices.Cloud.Busy;
    }

    private async Task RenderAsync()
    {
        var cloud = AppServices.Cloud;
        SignedOutPanel.Visibility = cloud.IsLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInPanel.Visibility = cloud.IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        if (!cloud.IsLoggedIn) return;

        try
        {
            // Stored tokens sign the client in before any profile is loaded.
            var user = cloud.CurrentUser ?? await AppServices.CloudClient.GetMeAsync();
            NameText.Text = string.IsNullOrWhiteSpace(user.DisplayName) ? user.Email : user.DisplayName;
            EmailText.Text = user.Email;
            MemberText.Text = cloud.IsMember ? "会员" : "未开通会员";
            // Any failure in the profile or usage request ends up in UsageText. Fields that were
            // already filled keep their values.
            var usage = await AppServices.CloudClient.GetUsageAsync();
            UsageText.Text = $"云空间已用 {CloudClient.FormatBytes(usage.UsedBytes)} / {CloudClient.FormatBytes(usage.QuotaBytes)}（{usage.FileCount} 个文件）";
        }
        catch (Exception ex)
        {
            UsageText.Text = "账号信息读取失败：" + ex.Message;
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        if (email.Length == 0)
        {
            await AppServices.Dialog.ShowMessageAsync("登录", "请输入邮箱");
            return;
        }
        // The panels switch through the IsLoggedIn change notification rather than here; logout
        // works the same way.
        await AppServices.Cloud.LoginAsync(email);
    }

    private async void Redeem_Click(object sender, RoutedEventArgs e)
    {
        await AppServices.Cloud.RedeemAsync(CardKeyBox.Text);
        // Re-renders afterwards so that the usage line, which has no change notification, is
        // fetched again.
        await RenderAsync();
    }

    private async void Logout_Click(object sender, RoutedEventArgs e) => await AppServices.Cloud.LogoutAsync();
}
