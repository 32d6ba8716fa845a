// Stand-in for WPF's System.Windows.MessageBox (PresentationFramework is not on Mono):
// only Show(string), which writes the text to the console instead of opening a dialog.
namespace System.Windows
{
    public static class MessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.WriteLine(messageBoxText);
        }
    }
}
