using System.Windows;

namespace IXVEVO
{
    /// <summary>
    /// The configured warning before installing; ret is 1 when the user cancels.
    /// </summary>
    public partial class WindowWarning : Window
    {
        public int ret = 1;

        public WindowWarning(string message)
        {
            InitializeComponent();
            Message.Text = message;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ret = 0;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ret = 1;
            Close();
        }
    }
}
