using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Telrovik.ViewModels;
using System.ComponentModel;

namespace Telrovik
{
    public partial class MainMenu : Window
    {
        public MainMenu()
        {
            // The view model is created by the XAML, so the DataContext cast is only valid after
            // this call.
            InitializeComponent();
            ((MainMenuViewModel)this.DataContext).PropertyChanged += ViewModel_PropertyChanged;
        }

        /// <summary>
        /// Any property change, whatever its name, refreshes both grids.
        /// </summary>
        void ViewModel_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            main_datagrid.Items.Refresh();
            main_datagrid_adjust.Items.Refresh();
        }

        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        /// <summary>
        /// Only the tab control's own selection counts: the ComboBoxes and grids inside it raise
        /// the same routed event.
        /// </summary>
        private void MainNavSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == main_nav)
                ((MainMenuViewModel)DataContext).SelectionChangedCommand.Execute();
        }
    }
}
