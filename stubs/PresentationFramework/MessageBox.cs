// Stand-in for WPF's System.Windows.MessageBox, which does not exist under Mono: the message is
// written to the console instead of a dialog.
namespace System.Windows
{
    public static class MessageBox
    {
        public static void Show(string messageBoxText) => Console.WriteLine(messageBoxText);
    }
}
