using System.Windows;
using System.Windows.Input;

namespace StalkerLauncher;

/// <summary>
/// Главное окно без системной рамки: всё содержимое привязано к MainViewModel в XAML,
/// здесь только своя рамка — перетаскивание за заголовок, «Свернуть» и «Закрыть».
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    private void OnDragTitle(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is still down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
