/*
 * Builds the control from its XAML markup; it holds no other logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace BackupManager.WPF.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }
}
