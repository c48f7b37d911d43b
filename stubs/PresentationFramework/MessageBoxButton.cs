// Stand-in for WPF's System.Windows.MessageBoxButton (PresentationFramework), with WPF's values.
namespace System.Windows
{
    /// <summary>
    /// The buttons of a message box.
    /// </summary>
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4
    }
}
