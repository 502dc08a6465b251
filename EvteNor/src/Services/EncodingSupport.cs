using System.Text;

namespace EvteNor.Services;

/// <summary>
/// .NET Core 默认只内置 UTF-8、UTF-16 等少数编码，不含 .NET Framework 的代码页，
/// 直接调用 GetEncoding("GB18030") 会抛 NotSupportedException。
/// 注册 CodePagesEncodingProvider 一次后 GetEncoding 能按名称找到这些代码页。
/// </summary>
public static class EncodingSupport
{
    private static readonly object _gate = new();
    private static bool _registered;

    public static void Register()
    {
        // The lock lets only the first caller register, and holds the others until the provider
        // is in place.
        lock (_gate)
        {
            if (_registered) return;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _registered = true;
        }
    }

    public static Encoding Gb18030
    {
        // The getter registers first, so callers need no earlier Register call.
        get { Register(); return Encoding.GetEncoding("GB18030"); }
    }
}
