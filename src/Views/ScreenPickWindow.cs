/*
 * Shows a borderless, topmost overlay across the whole virtual desktop for picking a screen color.
 * A small card follows the cursor and shows the current color swatch and hex value. The caller
 * pushes the sampled color through UpdateColor and the cursor position through MoveCardNearMouse.
 * A left click anywhere raises PickConfirmed with the last color pushed, or with the default Color
 * if none was pushed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;

namespace LiveCursor.Views;

internal class ScreenPickWindow : Window
{
    private readonly Border _colorBox;
    private readonly TextBlock _hexLabel;
    private readonly Border _card;
    private Color _lastColor;

    public event Action<Color>? PickConfirmed;

    public ScreenPickWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        AllowsTransparency = true;
        // Alpha 1 rather than a fully transparent brush keeps every pixel of the layered window
        // hit-testable, so a click over any screen area reaches this window instead of the windows
        // beneath it.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)); // 整屏命中但几乎透明
        Cursor = Cursors.Cross;

        // Position and size come from the virtual screen in device-independent units, so the
        // overlay spans all monitors; MoveCardNearMouse compares against Left, Top, Width and
        // Height in these same units.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        _colorBox = new Border
        {
            Width = 46,
            Height = 26,
            CornerRadius = new CornerRadius(4),
            BorderBrush = new SolidColorBrush(Color.FromRgb(96, 96, 96)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(6)
        };
        _hexLabel = new TextBlock
        {
            FontSize = 13,
            Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };

        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        stack.Children.Add(_colorBox);
        stack.Children.Add(_hexLabel);

        _card = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
            CornerRadius = new CornerRadius(6),
            BorderBrush = new SolidColorBrush(Color.FromRgb(160, 160, 160)),
            BorderThickness = new Thickness(1),
            Child = stack
        };

        // The canvas ignores hit testing so the card never swallows a click; every press lands on
        // the window's preview handler.
        var root = new Canvas { IsHitTestVisible = false };
        root.Children.Add(_card);
        Content = root;

        PreviewMouseLeftButtonDown += OnPickMouseDown;
    }

    public void UpdateColor(Color color)
    {
        _lastColor = color;
        _colorBox.Background = new SolidColorBrush(color);
        _hexLabel.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// Takes the cursor in physical pixels, divides by this window's DPI scale and subtracts the
    /// window origin to get canvas coordinates. It then places the card 18 units below and right of
    /// the cursor, flipping it left or above when it would overflow, and clamps at zero. Example at
    /// scale 1.5 with Left 0 and Width 2560: physical X 3800 gives x 2533.3, and 2551.3 + 150
    /// exceeds 2560, so cardX becomes 2365.3.
    /// </summary>
    public void MoveCardNearMouse(Point mousePhysical)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var scaleX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;
        var scaleY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1;

        // Before the card has been laid out, its actual size reads 0, so 150 by 44 is used for the
        // edge checks.
        var cardW = _card.ActualWidth > 0 ? _card.ActualWidth : 150;
        var cardH = _card.ActualHeight > 0 ? _card.ActualHeight : 44;

        var x = mousePhysical.X / scaleX - Left; // 逻辑坐标
        var y = mousePhysical.Y / scaleY - Top;

        var cardX = x + 18;
        var cardY = y + 18;

        if (cardX + cardW > Width) cardX = x - cardW - 18;
        if (cardY + cardH > Height) cardY = y - cardH - 18;
        if (cardX < 0) cardX = 0;
        if (cardY < 0) cardY = 0;

        Canvas.SetLeft(_card, cardX);
        Canvas.SetTop(_card, cardY);
    }

    /// <summary>
    /// Marking the preview event handled stops the press from continuing as a normal mouse-down to
    /// anything else.
    /// </summary>
    private void OnPickMouseDown(object? sender, MouseButtonEventArgs e)
    {
        PickConfirmed?.Invoke(_lastColor);
        e.Handled = true;
    }
}
