using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace IXVEVO
{
    /// <summary>
    /// The installer's window: each firmware with its installed and available version.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel vm;

        /// <summary>
        /// Non-interactive, the buttons are disabled: the program installs and closes by itself.
        /// </summary>
        public MainWindow(MainViewModel vm, bool nonInteractive, bool userNotify)
        {
            InitializeComponent();
            this.vm = vm;
            DataContext = vm;
            if (nonInteractive)
            {
                InstallButton.IsEnabled = false;
                CloseButton.IsEnabled = false;
            }
            if (userNotify)
            {
                Topmost = true;
            }
            vm.PropertyChanged += OnViewModelChanged;
        }

        private void OnViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.DisplayList))
            {
                Dispatcher.Invoke(() => Table.Items.Refresh());
            }
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            InstallButton.IsEnabled = false;
            CloseButton.IsEnabled = false;
            ProgressBarStatus.Visibility = Visibility.Visible;
            await Task.Run(() => vm.Install(true));
            ProgressBarStatus.Visibility = Visibility.Hidden;
            CloseButton.IsEnabled = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
