namespace WpfSpeechDemo;

/// <summary>
/// The window itself is WPF and is not built into the tests; the linked sources call only its log.
/// </summary>
public partial class MainWindow
{
    internal static void WriteLog(string text) { }
}
