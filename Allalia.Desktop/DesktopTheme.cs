/*
 * Defines the app's shared look in code: frozen brushes, a setup routine for each window, and
 * factory helpers that return pre-styled controls. Apply makes a window right-to-left, sets the
 * bundled font and base colors, and merges a resource dictionary parsed from XAML that holds the
 * button, text box and switch styles. Button finds its style by key in that window's resources, so
 * Apply must run on a window before Button is used with it.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Markup; using System.Windows.Media; using System.Windows.Shapes;
namespace Allalia.Desktop;

public static class DesktopTheme
{
    /// <summary>
    /// The XAML in Apply repeats some of these hex values as literals (#182C38, #14856B, #E3EBEA),
    /// so changing a brush here leaves the styles unchanged.
    /// </summary>
    public static readonly Brush Ink = Brush("#182C38"), Muted = Brush("#647881"), Accent = Brush("#14856B"), Line = Brush("#E3EBEA");
    /// <summary>
    /// A string ColorConverter cannot parse throws here. Freezing makes the brush immutable, which
    /// lets the static fields be shared across windows and threads.
    /// </summary>
    public static SolidColorBrush Brush(string color) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); brush.Freeze(); return brush; }
    public static void Apply(Window window)
    {
        // Children inherit this flow direction, so the whole layout mirrors; PhoneMark switches
        // its glyph back to left-to-right.
        window.FlowDirection = FlowDirection.RightToLeft;
        // The family is looked up by the name after '#' inside the Assets folder of this
        // assembly's packed resources.
        window.FontFamily = new(new Uri("pack://application:,,,/Allalia.Desktop;component/Assets/"), "./#WeblogmaYekan");
        // The background brush is created and frozen on each call, so every window gets its own
        // instance.
        window.FontSize = 15; window.Foreground = Ink; window.Background = Brush("#F3F6F5"); window.UseLayoutRounding = true; window.SnapsToDevicePixels = true;
        // The dictionary is parsed again on every Apply call, so each window holds its own copy.
        // Each BasedOn StaticResource needs BaseButton defined earlier in the same dictionary. The
        // TextBox style has no key, so it applies to every TextBox in the window. Its template
        // must keep the ScrollViewer named PART_ContentHost, which is where the text is rendered.
        // PrimaryButton's disabled trigger resets Opacity to 1, since style triggers outrank the
        // base template's 0.5. In the mirrored window the Switch thumb's Left/Right alignment
        // shows on the opposite side.
        window.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse("""
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style x:Key='BaseButton' TargetType='Button'>
    <Setter Property='Cursor' Value='Hand'/><Setter Property='Height' Value='44'/><Setter Property='Padding' Value='16,0'/>
    <Setter Property='BorderThickness' Value='1'/><Setter Property='BorderBrush' Value='#E3EBEA'/>
    <Setter Property='Background' Value='White'/><Setter Property='Foreground' Value='#182C38'/>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
      <Border x:Name='surface' CornerRadius='10' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Padding='{TemplateBinding Padding}'>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
      </Border>
      <ControlTemplate.Triggers>
        <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='surface' Property='Opacity' Value='0.82'/></Trigger>
        <Trigger Property='IsPressed' Value='True'><Setter TargetName='surface' Property='Opacity' Value='0.65'/></Trigger>
        <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='surface' Property='BorderBrush' Value='#75CDB4'/><Setter TargetName='surface' Property='BorderThickness' Value='2'/></Trigger>
        <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.5'/><Setter Property='Cursor' Value='Arrow'/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='PrimaryButton' TargetType='Button' BasedOn='{StaticResource BaseButton}'>
    <Setter Property='Background' Value='#14856B'/><Setter Property='Foreground' Value='White'/><Setter Property='BorderBrush' Value='#14856B'/>
    <Style.Triggers><Trigger Property='IsEnabled' Value='False'>
      <Setter Property='Opacity' Value='1'/><Setter Property='Background' Value='#E8F4EE'/><Setter Property='Foreground' Value='#347365'/><Setter Property='BorderBrush' Value='#D2E8DC'/>
    </Trigger></Style.Triggers>
  </Style>
  <Style x:Key='SecondaryButton' TargetType='Button' BasedOn='{StaticResource BaseButton}'/>
  <Style x:Key='QuietButton' TargetType='Button' BasedOn='{StaticResource BaseButton}'>
    <Setter Property='Background' Value='Transparent'/><Setter Property='BorderBrush' Value='Transparent'/><Setter Property='Foreground' Value='#71838D'/>
  </Style>
  <Style x:Key='DangerButton' TargetType='Button' BasedOn='{StaticResource BaseButton}'>
    <Setter Property='Background' Value='#FFF1F1'/><Setter Property='Foreground' Value='#B64A4A'/><Setter Property='BorderBrush' Value='#F8DEDE'/>
  </Style>
  <Style TargetType='TextBox'>
    <Setter Property='Height' Value='46'/><Setter Property='Padding' Value='13,9'/><Setter Property='Background' Value='#F8FAFA'/>
    <Setter Property='Foreground' Value='#25404D'/><Setter Property='FontFamily' Value='Segoe UI'/><Setter Property='FontSize' Value='14'/>
    <Setter Property='BorderBrush' Value='#DFE8E6'/><Setter Property='BorderThickness' Value='1'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TextBox'>
      <Border x:Name='box' CornerRadius='10' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'>
        <ScrollViewer x:Name='PART_ContentHost' VerticalAlignment='Center'/>
      </Border>
      <ControlTemplate.Triggers><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='box' Property='BorderBrush' Value='#14856B'/></Trigger></ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Switch' TargetType='CheckBox'>
    <Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'>
      <Border x:Name='track' Width='42' Height='24' CornerRadius='12' Background='#CFDBD7' BorderBrush='Transparent' BorderThickness='1'>
        <Ellipse x:Name='thumb' Width='18' Height='18' Fill='White' HorizontalAlignment='Left' Margin='2'/>
      </Border>
      <ControlTemplate.Triggers>
        <Trigger Property='IsChecked' Value='True'><Setter TargetName='track' Property='Background' Value='#14856B'/><Setter TargetName='thumb' Property='HorizontalAlignment' Value='Right'/></Trigger>
        <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='track' Property='BorderBrush' Value='#14856B'/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
</ResourceDictionary>
"""));
    }
    /// <summary>
    /// The style comes from a lookup in window.Resources, which also searches the dictionary that
    /// Apply merged in. The default key gives the white secondary look.
    /// </summary>
    public static Button Button(Window window, string text, string style = "SecondaryButton") => new() { Content = text, Style = (Style)window.Resources[style] };
    /// <summary>
    /// Text always wraps. The default size of 15 matches the window font size set in Apply, and the
    /// color falls back to Ink.
    /// </summary>
    public static TextBlock Text(string text, double size = 15, Brush? color = null) => new() { Text = text, FontSize = size, Foreground = color ?? Ink, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Gives a white card with a 1-pixel Line border and a corner radius of 16. Padding defaults to
    /// 20 on every side.
    /// </summary>
    public static Border Card(UIElement child, Thickness? padding = null) => new() { Background = Brushes.White, BorderBrush = Line, BorderThickness = new(1), CornerRadius = new(16), Padding = padding ?? new Thickness(20), Child = child };
    /// <summary>
    /// The radius and glyph scale with size: for size 40 the corner radius is 12 and the phone path
    /// fits a 19.2 square. The path is stroked only, and Stretch.Uniform scales the fixed geometry
    /// into that square.
    /// </summary>
    public static Border PhoneMark(double size, Brush? background = null, Brush? foreground = null) => new()
    {
        Width = size, Height = size, CornerRadius = new(size * .3), Background = background ?? Accent,
        Child = new System.Windows.Shapes.Path { Data = Geometry.Parse("M 5,3 L 9,3 11,8 8,10 C 10,14 12,16 16,18 L 18,15 23,17 23,21 C 23,23 21,24 19,23 C 9,20 3,14 2,6 C 2,4 3,3 5,3 Z"), Stroke = foreground ?? Brushes.White, StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round, Width = size * .48, Height = size * .48, Stretch = Stretch.Uniform, FlowDirection = FlowDirection.LeftToRight }
    };
}
