using System.Runtime.InteropServices;

namespace ValsaRix.Player;

/// <summary>Ventana Win32 hija de la ventana principal donde LibVLC dibuja el video. Nace oculta,
/// con fondo negro y recortando a sus hermanas; solo se crea en Windows.</summary>
public sealed class VlcVideoHost : IDisposable
{
    private const string ClassName = "ValsaRixVlcVideoHost";
    private const uint WsChild = 0x40000000, WsClipSiblings = 0x04000000, WsClipChildren = 0x02000000;
    private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010, SwpShowWindow = 0x0040;
    private const int SwHide = 0, BlackBrush = 4;
    private const uint WmClose = 0x0010;
    // The delegate stays referenced for the whole process, because the registered class keeps
    // calling it.
    private static readonly WndProc DefaultProc = DefWindowProcW;
    private static readonly object RegisterLock = new();
    private static bool _registered;
    private int _disposed;

    public nint Handle { get; }

    public VlcVideoHost(nint parentHwnd)
    {
        var instance = GetModuleHandleW(null);
        lock (RegisterLock)
        {
            if (!_registered)
            {
                var wc = new WndClassEx
                {
                    cbSize = (uint)Marshal.SizeOf<WndClassEx>(),
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(DefaultProc),
                    hInstance = instance,
                    hbrBackground = GetStockObject(BlackBrush),
                    lpszClassName = ClassName
                };
                if (RegisterClassExW(ref wc) == 0) throw new InvalidOperationException("No se pudo registrar la ventana de video.");
                _registered = true;
            }
        }
        Handle = CreateWindowExW(0, ClassName, "", WsChild | WsClipSiblings | WsClipChildren, 0, 0, 1, 1, parentHwnd, 0, instance, 0);
        if (Handle == 0) throw new InvalidOperationException("No se pudo crear la ventana de video.");
    }

    /// <summary>Coloca la ventana en píxeles físicos (DIPs por escala, redondeados) relativos al área
    /// cliente de la ventana principal.</summary>
    public void SetBounds(double x, double y, double width, double height, double scale)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        SetWindowPos(Handle, 0, Px(x, scale), Px(y, scale), Px(width, scale), Px(height, scale), SwpNoZOrder | SwpNoActivate);
    }

    /// <summary>Muestra la ventana por encima del contenido XAML.</summary>
    public void Show()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        SetWindowPos(Handle, 0, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
    }

    public void Hide()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        ShowWindow(Handle, SwHide);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Only the thread that created the window may destroy it; from any other thread (the
        // preview disposes on the thread pool) WM_CLOSE asks that thread to do it.
        if (!DestroyWindow(Handle)) PostMessageW(Handle, WmClose, 0, 0);
    }

    private static int Px(double dips, double scale) => (int)Math.Round(dips * scale);

    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [DllImport("user32.dll")] private static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassExW(ref WndClassEx wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int index);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
}
