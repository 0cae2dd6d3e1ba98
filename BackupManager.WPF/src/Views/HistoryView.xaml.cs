using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BackupManager.WPF.ViewModels;

namespace BackupManager.WPF.Views;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
    }

    // Single click sobre una fila del histórico abre el detalle de esa
    // ejecución. El estilo del ListBoxItem (XAML) captura el evento a nivel de ítem para
    // que aplique también a las celdas interiores. Se evita DoubleClick: en muchos
    // hardware de supermercado un doble clic se registra como clic simple.
    private void Row_Click(object sender, MouseButtonEventArgs e)
    {
        // Items with any other DataContext do nothing.
        if (sender is ListBoxItem { DataContext: HistoryItemViewModel item })
            OpenDetails(item);
    }

    // Accesibilidad: con foco en la lista, Enter o Espacio abren el detalle de la fila
    // seleccionada (sin depender de dispositivos de puntero).
    private void HistoryList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Space)
        {
            if (HistoryList.SelectedItem is HistoryItemViewModel item)
            {
                OpenDetails(item);
                // Marked handled only after opening, so with no selection Enter and Space keep
                // their default list behaviour.
                e.Handled = true;
            }
        }
    }

    private static void OpenDetails(HistoryItemViewModel item)
    {
        // Owned by the main window so the modal details stay above it; ShowDialog blocks until
        // closed.
        var win = new HistoryDetailWindow(item.Model)
        {
            Owner = Application.Current.MainWindow
        };
        win.ShowDialog();
    }
}
