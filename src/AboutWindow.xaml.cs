/*
 * Code-behind for the About window, which only loads its XAML-defined content.
 */
using System.Windows;

namespace QuavoNor;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }
}
