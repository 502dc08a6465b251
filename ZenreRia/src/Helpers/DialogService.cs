/*
 * WPF implementation of IDialogService. Message, confirm and prompt each build body content and
 * hand it to Show, which runs a modal DialogWindow. Toasts use a popup centred over the owner
 * window and closed by a timer. Every entry point goes through OnUi, so the work runs on the UI
 * dispatcher. The Task-returning methods therefore finish synchronously and return already
 * completed tasks once the dialog has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using EvteNor.Abstractions;
using ZenreRia.Views;

namespace ZenreRia.Helpers;

/// <summary>
/// 弹窗服务：消息、确认与输入走 DialogWindow；Toast 是显示在主窗口上、过一会儿自动消失的提示。
/// 从其他线程调用时切回界面线程。
/// </summary>
public sealed class DialogService : IDialogService
{
    private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// Called each time a dialog or toast opens, so whatever window it returns at that moment
    /// becomes the owner.
    /// </summary>
    private readonly Func<Window> _owner;

    public DialogService(Func<Window> owner) => _owner = owner;

    public void Toast(string message) => OnUi(() =>
    {
        // StaysOpen keeps the popup up when the user clicks elsewhere, and IsHitTestVisible set to
        // false makes it ignore the mouse.
        var popup = new Popup
        {
            AllowsTransparency = true,
            PlacementTarget = _owner(),
            Placement = PlacementMode.Center,
            StaysOpen = true,
            IsHitTestVisible = false,
            Child = new Border
            {
                Background = (Brush)Application.Current.Resources["ModalGlassBrush"],
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 10, 18, 10),
                Child = new TextBlock
                {
                    Text = message,
                    MaxWidth = 420,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)Application.Current.Resources["PrimaryTextBrush"],
                },
            },
        };
        // Each toast gets its own timer, which stops itself and closes its popup, so overlapping
        // toasts are separate popups.
        var timer = new DispatcherTimer { Interval = ToastDuration };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            popup.IsOpen = false;
        };
        popup.IsOpen = true;
        timer.Start();
        // The value only satisfies OnUi's return type.
        return true;
    });

    public Task ShowMessageAsync(string title, string message)
    {
        // Blocks until the message dialog is closed, then returns a completed task.
        OnUi(() => Show(title, Body(message), "确定", showCancel: false));
        return Task.CompletedTask;
    }

    public Task<bool> ConfirmAsync(string title, string message, string confirmText)
        => Task.FromResult(OnUi(() => Show(title, Body(message), confirmText, showCancel: true)));

    public Task<string?> PromptTextAsync(string title, string placeholder)
        => Task.FromResult(OnUi(() =>
        {
            var box = new TextBox { MinWidth = 300, Padding = new Thickness(4) };
            var hint = new TextBlock
            {
                Text = placeholder,
                Margin = new Thickness(7, 5, 0, 0),
                IsHitTestVisible = false,
                Foreground = (Brush)Application.Current.Resources["TertiaryTextBrush"],
            };
            // The hint lies over the text box in the same grid cell and is hidden once anything is
            // typed.
            box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var body = new Grid();
            body.Children.Add(box);
            body.Children.Add(hint);
            // Focus is set on Loaded because the box cannot take focus before it is part of the
            // shown dialog.
            box.Loaded += (_, _) => box.Focus();
            // Confirming returns the text even when it is empty; only cancelling gives null.
            return Show(title, body, "确定", showCancel: true) ? box.Text : null;
        }));

    private bool Show(string title, FrameworkElement body, string okText, bool showCancel)
    {
        var dialog = new DialogWindow();
        var owner = _owner();
        // WPF rejects an owner window that has not been shown yet, so a hidden owner leaves the
        // dialog unowned.
        if (owner.IsVisible) dialog.Owner = owner;
        dialog.SetTitle(title);
        dialog.SetBody(body);
        dialog.ConfigureButtons(okText, showCancel);
        // ShowDialog returns a nullable bool, and both null and false count as cancelled.
        return dialog.ShowDialog() == true;
    }

    private static TextBlock Body(string message) => new()
    {
        Text = message,
        MaxWidth = 460,
        TextWrapping = TextWrapping.Wrap,
        Foreground = (Brush)Application.Current.Resources["SecondaryTextBrush"],
    };

    private static T OnUi<T>(Func<T> action)
    {
        var dispatcher = Application.Current.Dispatcher;
        // Invoke blocks the calling thread until the UI thread has run the action, then passes its
        // result back.
        return dispatcher.CheckAccess() ? action() : dispatcher.Invoke(action);
    }
}
