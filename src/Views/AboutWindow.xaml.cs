/*
 * Shows a static about window whose OK button simply closes it.
 */
using System.Windows;

namespace LiveCursor.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    private void OnOk(object sender, RoutedEventArgs e) => Close();
}
