/*
 * A reusable modal dialog. Callers set the title, body and button labels after construction. The
 * OK and Cancel handlers set DialogResult, which closes a window opened with ShowDialog and
 * returns true or false.
 */
using System.Windows;

namespace ZenreRia.Views;

public partial class DialogWindow : Window
{
    public DialogWindow()
    {
        InitializeComponent();
    }

    public void SetTitle(string title) => PART_Title.Text = title;

    public void SetBody(FrameworkElement body) => PART_Content.Content = body;

    public void ConfigureButtons(string okText, bool showCancel)
    {
        PART_Ok.Content = okText;
        PART_Cancel.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
