/*
 * Declares the dialogs the shared code asks for: a self-dismissing toast, a plain message, a
 * yes/no confirmation and a text prompt.
 */
using System.Threading.Tasks;

namespace EvteNor.Abstractions;

/// <summary>
/// 提示、确认与输入弹窗。
/// </summary>
public interface IDialogService
{
    /// <summary>短暂显示后自动消失的提示。</summary>
    void Toast(string message);

    Task ShowMessageAsync(string title, string message);

    Task<bool> ConfirmAsync(string title, string message, string confirmText);

    /// <summary>取消时返回 null。</summary>
    Task<string?> PromptTextAsync(string title, string placeholder);
}
