/*
 * Code-behind for the operations view that only loads its XAML; it holds no logic or state.
 */
using System.Windows;
using System.Windows.Controls;
using BackupManager.WPF.Common;
using BackupManager.WPF.Controls;
using BackupManager.WPF.ViewModels;

namespace BackupManager.WPF.Views
{
    public partial class OperationsView : UserControl
    {
        public OperationsView()
        {
            InitializeComponent();
        }
    }
}
