/*
 * Modal colour dialog whose palette, RGB sliders, RGB text boxes and hex box all show one colour,
 * SelectedColor. Every path that writes to the controls sets _syncing first, so the change events
 * those writes raise are ignored and the handlers cannot feed back into each other. A screen
 * picker shows an overlay and samples the pixel under the mouse every 25 ms until the overlay
 * confirms a colour or Escape cancels. Cancel restores the initial colour before closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LiveCursor.Interop;

namespace LiveCursor.Views;

public partial class ColorPickerDialog : Window
{
    /// <summary>
    /// Windows virtual-key code for Escape, polled while picking.
    /// </summary>
    private const int VK_ESCAPE = 0x1B;

    private readonly Color _initialColor;
    private bool _syncing;
    private DispatcherTimer? _pickTimer;
    private ScreenPickWindow? _pickOverlay;

    public Color SelectedColor { get; private set; }

    public ColorPickerDialog(Color initialColor)
    {
        _syncing = true;  // 阻止构造期间 TextBox 的 TextChanged 事件触发
        InitializeComponent();
        _initialColor = initialColor;
        SelectedColor = initialColor;
        BuildPalette();
        // ApplyColor fills every control, and its finally block clears the _syncing flag set
        // above, so the dialog reacts to edits only after this point.
        ApplyColor(initialColor);
    }

    private void BuildPalette()
    {
        PalettePanel.Children.Clear();

        // 24 个全饱和色相，每 15° 一个
        for (int i = 0; i < 24; i++)
        {
            // Hue is i*15 degrees at full saturation and value; for example, i = 8 gives 120
            // degrees, which is pure green (0, 255, 0).
            AddSwatch(HsvToRgb(i * 15.0, 1.0, 1.0));
        }

        // 8 级灰阶
        for (int i = 0; i < 8; i++)
        {
            // Levels run 0, 32, … 224, so pure white is not among the grey swatches.
            var level = (byte)(i * 32);
            AddSwatch(Color.FromRgb(level, level, level));
        }

        AddSwatch(Color.FromRgb(0xE5, 0x39, 0x35));
        AddSwatch(Color.FromRgb(0x43, 0xA0, 0x47));
        AddSwatch(Color.FromRgb(0x1E, 0x88, 0xE5));
        AddSwatch(Color.FromRgb(0x00, 0x00, 0x00));
    }

    private void AddSwatch(Color color)
    {
        var btn = new Button
        {
            Width = 34,
            Height = 26,
            Margin = new Thickness(3),
            Background = new SolidColorBrush(color),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x90, 0x90, 0x90)),
            BorderThickness = new Thickness(1),
            ToolTip = color.ToString()
        };
        // Each button captures its own colour in the lambda, so a click applies exactly that
        // swatch.
        btn.Click += (_, _) => ApplyColor(color);
        PalettePanel.Children.Add(btn);
    }

    private void ApplyColor(Color color)
    {
        // Assigning slider values and text raises their change events; the flag makes those
        // handlers return at once.
        _syncing = true;
        try
        {
            SelectedColor = color;
            PreviewBorder.Background = new SolidColorBrush(color);
            SliderR.Value = color.R;
            SliderG.Value = color.G;
            SliderB.Value = color.B;
            TxtR.Text = color.R.ToString();
            TxtG.Text = color.G.ToString();
            TxtB.Text = color.B.ToString();
            TxtHex.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            HexText.Text = TxtHex.Text;
        }
        finally
        {
            _syncing = false;
        }
    }

    private void OnRgbChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncing)
        {
            return;
        }

        _syncing = true;
        try
        {
            // The byte cast truncates fractional slider values, so 127.8 becomes 127.
            var r = (byte)SliderR.Value;
            var g = (byte)SliderG.Value;
            var b = (byte)SliderB.Value;
            var c = Color.FromRgb(r, g, b);
            SelectedColor = c;
            PreviewBorder.Background = new SolidColorBrush(c);
            TxtR.Text = r.ToString();
            TxtG.Text = g.ToString();
            TxtB.Text = b.ToString();
            var hex = $"#{r:X2}{g:X2}{b:X2}";
            TxtHex.Text = hex;
            HexText.Text = hex;
        }
        finally
        {
            _syncing = false;
        }
    }

    private void OnRgbTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing)
        {
            return;
        }

        // Only the edited box is validated here: text that is not a whole number from 0 to 255,
        // such as "256" or an empty box, is ignored until it becomes valid.
        if (!byte.TryParse(((TextBox)sender).Text, out _))
        {
            return;
        }

        _syncing = true;
        try
        {
            // The other two boxes are read again as well, and any that fail to parse count as 0.
            SliderR.Value = byte.TryParse(TxtR.Text, out var r) ? r : 0;
            SliderG.Value = byte.TryParse(TxtG.Text, out var g) ? g : 0;
            SliderB.Value = byte.TryParse(TxtB.Text, out var b) ? b : 0;

            var c = Color.FromRgb((byte)SliderR.Value, (byte)SliderG.Value, (byte)SliderB.Value);
            SelectedColor = c;
            PreviewBorder.Background = new SolidColorBrush(c);
            var hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            TxtHex.Text = hex;
            HexText.Text = hex;
        }
        finally
        {
            _syncing = false;
        }
    }

    private void OnHexChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing)
        {
            return;
        }

        var text = TxtHex.Text.Trim();
        // Shorter text cannot be a full six-digit code yet, so partial typing is skipped.
        if (text.Length < 6)
        {
            return;
        }

        try
        {
            // A '#' is added when missing; text the converter rejects throws and is ignored,
            // leaving the previous colour in place.
            var c = (Color)ColorConverter.ConvertFromString(text.StartsWith('#') ? text : "#" + text);
            _syncing = true;
            try
            {
                SelectedColor = c;
                PreviewBorder.Background = new SolidColorBrush(c);
                SliderR.Value = c.R;
                SliderG.Value = c.G;
                SliderB.Value = c.B;
                TxtR.Text = c.R.ToString();
                TxtG.Text = c.G.ToString();
                TxtB.Text = c.B.ToString();
                // TxtHex itself is not rewritten, so the user's own typing stays as entered.
                HexText.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            }
            finally
            {
                _syncing = false;
            }
        }
        catch
        {
        }
    }

    private void OnPickClick(object sender, RoutedEventArgs e)
    {
        _pickOverlay = new ScreenPickWindow();
        _pickOverlay.PickConfirmed += OnPickConfirmed;
        _pickOverlay.Show();

        // 25 ms gives about 40 samples a second for the live preview.
        _pickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
        _pickTimer.Tick += OnPickTick;
        _pickTimer.Start();
    }

    private void OnPickConfirmed(Color color)
    {
        StopPick(color);
    }

    private void OnPickTick(object? sender, EventArgs e)
    {
        if (!User32.GetCursorPos(out var p))
        {
            return;
        }

        // A device context for the whole screen is fetched and released on every tick.
        var hdc = User32.GetDC(IntPtr.Zero);
        var pixel = User32.GetPixel(hdc, p.X, p.Y);
        User32.ReleaseDC(IntPtr.Zero, hdc);

        // GetPixel 返回 COLORREF（0x00BBGGRR）
        var color = Color.FromRgb((byte)(pixel & 0xFF), (byte)((pixel >> 8) & 0xFF), (byte)((pixel >> 16) & 0xFF));
        _pickOverlay?.UpdateColor(color);
        _pickOverlay?.MoveCardNearMouse(new System.Windows.Point(p.X, p.Y));

        // The high bit of GetAsyncKeyState, which makes the short negative, means Escape is down
        // now; cancelling passes null so the current colour is kept.
        if (User32.GetAsyncKeyState(VK_ESCAPE) < 0)
        {
            StopPick(null);
        }
    }

    private void StopPick(Color? result)
    {
        // Confirm and cancel both tear the picker down here: the timer stops, the overlay is
        // unhooked and closed, any picked colour is applied, and the dialog is reactivated.
        _pickTimer?.Stop();
        _pickTimer = null;
        if (_pickOverlay is not null)
        {
            _pickOverlay.PickConfirmed -= OnPickConfirmed;
            _pickOverlay.Close();
            _pickOverlay = null;
        }

        if (result is not null)
        {
            ApplyColor(result.Value);
        }

        Activate();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a dialog opened with ShowDialog.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Reset so that SelectedColor reports the initial colour after a cancel, not whatever was
        // previewed.
        SelectedColor = _initialColor;
        DialogResult = false;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops a pick still in progress if the dialog closes mid-pick.
        _pickTimer?.Stop();
        _pickOverlay?.Close();
        base.OnClosed(e);
    }

    // HSV → RGB，用于生成色板中的色相
    internal static Color HsvToRgb(double h, double s, double v)
    {
        // c is the chroma, hh the 60-degree sector and x the secondary component; for example, h =
        // 30 gives hh 0.5 and x 0.5, so the result is (255, 127, 0) after truncation.
        var c = v * s;
        var hh = h / 60.0;
        var x = c * (1 - Math.Abs(hh % 2 - 1));
        double r = 0, g = 0, b = 0;
        if (hh < 1)
        {
            r = c; g = x;
        }
        else if (hh < 2)
        {
            r = x; g = c;
        }
        else if (hh < 3)
        {
            g = c; b = x;
        }
        else if (hh < 4)
        {
            g = x; b = c;
        }
        else if (hh < 5)
        {
            r = x; b = c;
        }
        else
        {
            r = c; b = x;
        }

        // m lifts all channels when the value is below full brightness; for every palette hue it
        // is 0, since v and s are both 1.
        var m = v - c;
        return Color.FromRgb(
            (byte)((r + m) * 255),
            (byte)((g + m) * 255),
            (byte)((b + m) * 255));
    }
}
