/*
 * Builds themed WPF controls in code instead of XAML. A fixed dark palette of frozen brushes and
 * one shared font family feed factory methods for buttons, checkboxes, radio buttons, text blocks
 * and card borders. Buttons, checkboxes and radios get ControlTemplates assembled from
 * FrameworkElementFactory trees. Property triggers restyle the named parts of those trees for
 * hover, press, checked, keyboard focus and disabled states. The checkbox and radio templates
 * share a Loaded handler that adds the grid columns a factory cannot declare. Each call returns a
 * new control with a new template, and only the brushes and the font family are shared between
 * calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SelleDex;

public static class DialogKit
{
    /// <summary>
    /// Secondary is the default and has a transparent fill. Primary fills with the accent, and
    /// Danger fills with the Danger red.
    /// </summary>
    public enum ButtonRole { Primary, Secondary, Danger }

    /// <summary>
    /// Each brush is parsed once and frozen by Brush, so one instance can serve every control and
    /// template. The hex is #AARRGGBB, so AccentMute is the accent colour with partial alpha.
    /// </summary>
    public static readonly Brush Bg          = Brush("#FF12141A");
    public static readonly Brush Surface     = Brush("#FF1B1E26");
    public static readonly Brush SurfaceHi   = Brush("#FF222632");
    public static readonly Brush SurfaceSunk = Brush("#FF0F1117");
    public static readonly Brush BorderClr   = Brush("#FF2A2F3D");
    public static readonly Brush BorderHi    = Brush("#FF394055");
    public static readonly Brush Text        = Brush("#FFE6E8EE");
    public static readonly Brush TextMuted   = Brush("#FF8B91A3");
    public static readonly Brush TextDim     = Brush("#FF5C6275");
    public static readonly Brush Accent      = Brush("#FF06B6D4");
    public static readonly Brush AccentSoft  = Brush("#FF22D3EE");
    public static readonly Brush AccentMute  = Brush("#3306B6D4");
    public static readonly Brush Success     = Brush("#FF10B981");
    public static readonly Brush Warning     = Brush("#FFF59E0B");
    public static readonly Brush Danger      = Brush("#FFEF4444");

    /// <summary>
    /// A fallback list: WPF renders each character with the first listed family installed that can
    /// show it.
    /// </summary>
    public static FontFamily SansFamily { get; } = new("Segoe UI Variable Display, Segoe UI Variable Text, Segoe UI, Arial");

    /// <summary>
    /// customFg overrides the foreground for every role. customAccent sets the fill only for
    /// Primary, but it also reaches the template, as does customAccentSoft, for the hover and focus
    /// colours.
    /// </summary>
    public static Button BuildButton(string content, ButtonRole role = ButtonRole.Secondary,
        Brush? customAccent = null, Brush? customAccentSoft = null, Brush? customFg = null)
    {
        Brush bgNormal = Brushes.Transparent;
        Brush borderNormal = BorderClr;
        Brush fg = customFg ?? Text;

        // Secondary has no case and keeps the transparent fill and BorderClr border set above.
        switch (role)
        {
            case ButtonRole.Primary:
                bgNormal = customAccent ?? Accent;
                borderNormal = customAccent ?? Accent;
                // Primary text defaults to a near-black brush so it stays readable on the bright
                // accent fill.
                fg = customFg ?? Brush("#FF071017");
                break;
            case ButtonRole.Danger:
                bgNormal = Danger;
                borderNormal = Danger;
                fg = customFg ?? Text;
                break;
        }

        // FocusVisualStyle is cleared because the template draws its own focus ring. Without this,
        // WPF's dashed focus rectangle would also appear.
        var btn = new Button
        {
            Content = content,
            Foreground = fg,
            Background = bgNormal,
            BorderBrush = borderNormal,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 9, 18, 9),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 13,
            FontWeight = role == ButtonRole.Primary ? FontWeights.SemiBold : FontWeights.Normal,
            FontFamily = SansFamily,
            MinHeight = 36,
            FocusVisualStyle = null
        };

        // Use ControlTemplate for precise focus ring control
        btn.Template = BuildButtonTemplate(role, customAccent ?? Accent, customAccentSoft ?? AccentSoft);

        return btn;
    }

    /// <summary>
    /// FocusRing is an outer Border that wraps InnerBorder, which holds the content. Triggers set
    /// local values on those named parts, and these override the template bindings while each
    /// trigger is active.
    /// </summary>
    private static ControlTemplate BuildButtonTemplate(ButtonRole role, Brush accentBrush, Brush accentSoftBrush)
    {
        // Focus ring + inner content border
        var focusRing = new FrameworkElementFactory(typeof(Border));
        focusRing.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        focusRing.SetValue(Border.PaddingProperty, new Thickness(0));
        focusRing.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        // The ring is always 2 px thick and only its colour changes. Space for it is reserved
        // permanently, so gaining focus does not shift the layout.
        focusRing.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        focusRing.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
        focusRing.Name = "FocusRing";

        var inner = new FrameworkElementFactory(typeof(Border));
        inner.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // Template bindings make later changes to the button's Background, BorderBrush,
        // BorderThickness or Padding show up inside the template.
        inner.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        inner.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
        inner.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
        inner.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        inner.Name = "InnerBorder";

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        inner.AppendChild(presenter);
        focusRing.AppendChild(inner);

        var template = new ControlTemplate(typeof(Button))
        {
            VisualTree = focusRing
        };

        // Hover trigger
        var hoverBg = role switch
        {
            ButtonRole.Danger => Brush("#FFF87171"),
            ButtonRole.Primary => accentSoftBrush,
            _ => SurfaceHi
        };

        // Danger hovers to a lighter red and Primary to the soft accent. Secondary lifts to
        // SurfaceHi with a BorderHi border.
        var hoverBorder = role switch
        {
            ButtonRole.Danger => Brush("#FFF87171"),
            ButtonRole.Primary => accentSoftBrush,
            _ => BorderHi
        };

        // When the mouse leaves, the setters drop and InnerBorder falls back to its template-bound
        // Background and BorderBrush.
        var hoverTrigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg) { TargetName = "InnerBorder" });
        hoverTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, hoverBorder) { TargetName = "InnerBorder" });
        template.Triggers.Add(hoverTrigger);

        // Pressed trigger
        var pressTrigger = new Trigger { Property = Button.IsPressedProperty, Value = true };
        // Press only dims the inner border, so the hover colours stay visible beneath it.
        pressTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85) { TargetName = "InnerBorder" });
        template.Triggers.Add(pressTrigger);

        // Disabled trigger
        var disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // Added after the pressed trigger, so where both set Opacity this one takes precedence.
        // The focus ring outside InnerBorder is not dimmed.
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45) { TargetName = "InnerBorder" });
        template.Triggers.Add(disabledTrigger);

        // Keyboard focus trigger
        var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        // Only the ring's colour changes, to the soft accent passed in, which is AccentSoft unless
        // customAccentSoft was given.
        focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, accentSoftBrush) { TargetName = "FocusRing" });
        template.Triggers.Add(focusTrigger);

        return template;
    }

    /// <summary>
    /// The CheckBox gets a new template on each call, built by BuildCheckBoxTemplate.
    /// </summary>
    public static CheckBox BuildCheckBox(string label, bool isChecked = false)
    {
        return new CheckBox
        {
            Content = label,
            IsChecked = isChecked,
            Foreground = Text,
            FontSize = 12.5,
            FontFamily = SansFamily,
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 4),
            FocusVisualStyle = null,
            Template = BuildCheckBoxTemplate()
        };
    }

    /// <summary>
    /// A Grid with a 16×16 box in column 0 holds a hidden tick path. The label presenter sits in
    /// column 1. Triggers reveal the tick and recolour the box.
    /// </summary>
    private static ControlTemplate BuildCheckBoxTemplate()
    {
        var grid = new FrameworkElementFactory(typeof(Grid));
        // The fixed 22 px height keeps every row the same size whatever the label's font metrics.
        grid.SetValue(FrameworkElement.HeightProperty, 22.0);

        // A ColumnDefinition is not a visual, so a factory can't add it: the grid adds its two
        // columns itself once it is loaded.
        grid.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(AddBoxAndLabelColumns));

        // Checkbox border
        var box = new FrameworkElementFactory(typeof(Border));
        box.Name = "Box";
        box.SetValue(FrameworkElement.WidthProperty, 16.0);
        box.SetValue(FrameworkElement.HeightProperty, 16.0);
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        box.SetValue(Border.BackgroundProperty, SurfaceSunk);
        box.SetValue(Border.BorderBrushProperty, BorderHi);
        box.SetValue(Border.BorderThicknessProperty, new Thickness(1.4));
        // Until AddBoxAndLabelColumns runs on Loaded the grid has one implicit column. Both
        // children overlap there, and the Column values take effect once the columns exist.
        box.SetValue(Grid.ColumnProperty, 0);
        box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        box.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));

        var check = new FrameworkElementFactory(typeof(Path));
        check.Name = "Check";
        // The points (3,8) → (7,12) → (13,4) draw a tick inside the 16×16 box, in coordinates
        // local to the path.
        check.SetValue(Path.DataProperty, Geometry.Parse("M 3 8 L 7 12 L 13 4"));
        check.SetValue(Path.StrokeProperty, Brush("#FF071017"));
        check.SetValue(Path.StrokeThicknessProperty, 2.4);
        check.SetValue(Path.StrokeStartLineCapProperty, PenLineCap.Round);
        check.SetValue(Path.StrokeEndLineCapProperty, PenLineCap.Round);
        check.SetValue(Path.StrokeLineJoinProperty, PenLineJoin.Round);
        check.SetValue(FrameworkElement.WidthProperty, 16.0);
        check.SetValue(FrameworkElement.HeightProperty, 16.0);
        // The tick starts fully transparent and is shown only by the checked trigger.
        check.SetValue(UIElement.OpacityProperty, 0.0);
        box.AppendChild(check);

        grid.AppendChild(box);

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(Grid.ColumnProperty, 1);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        presenter.SetValue(TextElement.FontFamilyProperty, SansFamily);
        presenter.SetValue(TextElement.FontSizeProperty, 12.5);
        presenter.SetValue(TextElement.ForegroundProperty, Text);
        grid.AppendChild(presenter);

        var template = new ControlTemplate(typeof(CheckBox))
        {
            VisualTree = grid
        };

        // Checked trigger
        var checkTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        // When checked, the box fills with the accent and the dark tick becomes visible against
        // it.
        checkTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Accent) { TargetName = "Box" });
        checkTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, Accent) { TargetName = "Box" });
        checkTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 1.0) { TargetName = "Check" });

        // Hover trigger
        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // Hover and focus are added after the checked trigger, so their AccentSoft border
        // overrides the checked Accent border on the same property.
        hoverTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, AccentSoft) { TargetName = "Box" });

        // Focused trigger
        var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, AccentSoft) { TargetName = "Box" });
        focusTrigger.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2)) { TargetName = "Box" });

        // Order matters here: for the same property on the same part, a later trigger in the
        // collection wins.
        template.Triggers.Add(checkTrigger);
        template.Triggers.Add(hoverTrigger);
        template.Triggers.Add(focusTrigger);

        // Disabled trigger
        var disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // With no TargetName the setter targets the CheckBox itself, so both the box and the label
        // dim, unlike the button, where only InnerBorder dims.
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        template.Triggers.Add(disabledTrigger);

        return template;
    }

    /// <summary>
    /// Radios that share a groupName exclude each other even when they sit in different panels.
    /// </summary>
    public static RadioButton BuildRadioButton(string label, string groupName, bool isChecked = false)
    {
        return new RadioButton
        {
            Content = label,
            GroupName = groupName,
            IsChecked = isChecked,
            Foreground = Text,
            FontSize = 12.5,
            FontFamily = SansFamily,
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 4),
            FocusVisualStyle = null,
            Template = BuildRadioTemplate()
        };
    }

    /// <summary>
    /// Uses the same layout as the checkbox template. A round border holds a hidden dot, and the
    /// grid has no fixed height.
    /// </summary>
    private static ControlTemplate BuildRadioTemplate()
    {
        var grid = new FrameworkElementFactory(typeof(Grid));

        // A ColumnDefinition is not a visual, so a factory can't add it: the grid adds its two
        // columns itself once it is loaded.
        grid.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(AddBoxAndLabelColumns));

        // Radio border
        var outer = new FrameworkElementFactory(typeof(Border));
        outer.Name = "Outer";
        outer.SetValue(FrameworkElement.WidthProperty, 16.0);
        outer.SetValue(FrameworkElement.HeightProperty, 16.0);
        // A corner radius of 8 on a 16×16 border makes it a circle.
        outer.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        outer.SetValue(Border.BackgroundProperty, SurfaceSunk);
        outer.SetValue(Border.BorderBrushProperty, BorderHi);
        outer.SetValue(Border.BorderThicknessProperty, new Thickness(1.4));
        outer.SetValue(Grid.ColumnProperty, 0);
        outer.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        outer.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));

        var dot = new FrameworkElementFactory(typeof(Ellipse));
        dot.Name = "Dot";
        // With an explicit 8×8 size inside the 16 px border, the dot is centred by the default
        // stretch alignment.
        dot.SetValue(FrameworkElement.WidthProperty, 8.0);
        dot.SetValue(FrameworkElement.HeightProperty, 8.0);
        dot.SetValue(Shape.FillProperty, Accent);
        dot.SetValue(UIElement.OpacityProperty, 0.0);
        outer.AppendChild(dot);

        grid.AppendChild(outer);

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(Grid.ColumnProperty, 1);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        presenter.SetValue(TextElement.FontFamilyProperty, SansFamily);
        presenter.SetValue(TextElement.FontSizeProperty, 12.5);
        presenter.SetValue(TextElement.ForegroundProperty, Text);
        grid.AppendChild(presenter);

        var template = new ControlTemplate(typeof(RadioButton))
        {
            VisualTree = grid
        };

        // Checked trigger
        var checkTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        // Unlike the checkbox, the checked radio keeps its sunk background. Only the border turns
        // Accent and the dot appears.
        checkTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, Accent) { TargetName = "Outer" });
        checkTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 1.0) { TargetName = "Dot" });

        // Hover trigger
        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, AccentSoft) { TargetName = "Outer" });

        // Focused trigger
        var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, AccentSoft) { TargetName = "Outer" });
        // The border thickens from 1.4 to 2 on focus, so the 8 px dot's free space shrinks
        // slightly while focused.
        focusTrigger.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2)) { TargetName = "Outer" });

        template.Triggers.Add(checkTrigger);
        template.Triggers.Add(hoverTrigger);
        template.Triggers.Add(focusTrigger);

        // Disabled trigger
        var disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // Targets the RadioButton itself, dimming the circle and the label together.
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        template.Triggers.Add(disabledTrigger);

        return template;
    }

    /// <summary>
    /// Gives a checkbox or radio template's grid its fixed box column and its label column, once.
    /// </summary>
    private static void AddBoxAndLabelColumns(object sender, RoutedEventArgs e)
    {
        // The handler is attached only to template grids, so sender is always a Grid.
        var grid = (Grid)sender;
        // Loaded can fire again when the control re-enters the visual tree. This guard keeps the
        // grid at exactly two columns.
        if (grid.ColumnDefinitions.Count > 0) return;
        // The Auto column fits the 16 px mark plus its 8 px right margin. The star column gives
        // the label all remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    }

    /// <summary>
    /// Small caps in bold at size 11 give section headings a muted style, set apart from body text.
    /// </summary>
    public static TextBlock BuildSectionLabel(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = TextMuted,
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            FontFamily = SansFamily,
            Margin = new Thickness(2, 0, 0, 8),
            Typography = { Capitals = FontCapitals.AllSmallCaps }
        };
    }

    public static TextBlock BuildTitle(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = Text,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            FontFamily = SansFamily
        };
    }

    /// <summary>
    /// With BlockLineHeight every wrapped line is exactly 18 px tall, whatever the font's own
    /// metrics.
    /// </summary>
    public static TextBlock BuildSubtitle(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = TextMuted,
            FontSize = 11.5,
            FontFamily = SansFamily,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            LineHeight = 18,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };
    }

    /// <summary>
    /// A fresh Border each call, so callers can set Child and margins without affecting other
    /// cards.
    /// </summary>
    public static Border BuildCard()
    {
        return new Border
        {
            Background = Surface,
            BorderBrush = BorderClr,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16)
        };
    }

    /// <summary>
    /// Parses a hex colour into a brush and freezes it. The frozen brush is immutable, so the
    /// static instances can be shared across controls and threads.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        // ConvertFromString returns object, so the cast and null-forgiving operator assume the
        // string is a colour, which yields a SolidColorBrush.
        var br = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        br.Freeze();
        return br;
    }
}
