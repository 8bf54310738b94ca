namespace OaPlatform.Desktop;
sealed class LiveScreenPreview : IDisposable
{
    public bool Attach(System.Windows.Window window, nint hwnd) => throw new NotImplementedException();
    public bool Place(System.Windows.Window window, System.Windows.FrameworkElement element) => throw new NotImplementedException();
    public void Dispose() { }
}
