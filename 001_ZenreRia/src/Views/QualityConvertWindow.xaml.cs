using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using ZenreRia.ViewModels;

namespace ZenreRia.Views;

/// <summary>
/// One conversion history record; properties absent from stored JSON stay empty strings, not null.
/// </summary>
internal sealed class ConverterHistoryEntry
{
    public string Name { get; set; } = string.Empty;
    public string Time { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public string Path { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}
