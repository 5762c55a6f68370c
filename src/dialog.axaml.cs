/*
 * A fixed-size message dialog: its height follows its content and resizing is off. Pressing the
 * pointer drags the window, SetMessage fills the title and body, and both the close and accept
 * buttons close it with result true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace BrasaVia;

public partial class dialog : Window
{
    public dialog()
    {
        InitializeComponent();
        SizeToContent = SizeToContent.Height;
        CanResize = false;
    }

    private void MoveWindow(object? sender, PointerPressedEventArgs e) => BeginMoveDrag(e);

    private void btn_CloseWindow(object? sender, RoutedEventArgs e) => Close(true); // закрываем окно

    private void btn_MinimizeWindow(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized; // сворачиваем окно

    public void SetMessage(string title, string content)
    {
        tTitle.Content = title;
        tContent.Text= content;
    }

    private void btn_Accept(object? sender, RoutedEventArgs e) => Close(true);

}
