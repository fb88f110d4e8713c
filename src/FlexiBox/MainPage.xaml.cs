/*
 * Hosts the view, binds it to a view model created together with the page, and forwards the
 * contract and expand button clicks to that model.
 */
using System.Windows;
using System.Windows.Controls;


namespace FlexiBox
{
    public partial class MainPage : UserControl
    {
        FlexiBoxViewModel viewModel = new FlexiBoxViewModel();

        public MainPage()
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }

        private void Contract_Button_Click(object sender, RoutedEventArgs e)
        {
            viewModel.Contract();
        }

        private void Expand_Button_Click(object sender, RoutedEventArgs e)
        {
            viewModel.Expand();
        }

    }
}
