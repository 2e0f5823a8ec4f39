/*
 * Reads whether the host AutoCAD UI is in light mode and builds WPF surfaces from code whose
 * colours follow that mode. The theme flag is found by scanning loaded assemblies once for a
 * static GetSystemVariable method, caching it, and calling it with COLORTHEME on every read. Each
 * palette property re-reads the flag, so a colour is fixed when a brush is created from it.
 * Windows, buttons, text boxes and combo boxes therefore take the theme that holds at the moment
 * they are styled. To follow a later theme switch, they must be styled again.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SelleDex
{
    /// <summary>
    /// DarkTheme - Clean dark slate theme with teal accents
    /// </summary>
    internal static class DarkTheme
    {
        // =====================================================================
        // THEME DETECTION - follows AutoCAD UI (dark or light)
        // =====================================================================

        private static MethodInfo _getSysVarCached;
        /// <summary>
        /// Set once the assembly scan has run, whether or not it found a method. After that, a host
        /// without the method gives false straight away and is not scanned again.
        /// </summary>
        private static bool       _sysvarSearched;

        /// <summary>
        /// This is evaluated on every read and makes a reflection call into the host each time, so
        /// the next read picks up a host theme change. Brushes already built from it keep the old
        /// colour.
        /// </summary>
        internal static bool IsLight
        {
            get
            {
                try
                {
                    // The scan runs only while nothing is cached and no scan has happened yet. In
                    // practice this means only on the first read.
                    if (_getSysVarCached == null && !_sysvarSearched)
                    {
                        // The flag is raised before the loop. If the scan throws, the outer catch
                        // returns false and later reads skip the scan instead of retrying it.
                        _sysvarSearched = true;
                        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            var n = a.GetName().Name ?? "";
                            // Only assemblies whose simple name starts with "ac" (in any case) are
                            // probed. This keeps the type lookups off every other loaded assembly.
                            if (!n.StartsWith("ac", StringComparison.OrdinalIgnoreCase)) continue;
                            // Both type names are tried in order. The first one that has a public
                            // static GetSystemVariable is cached, and the break below then ends
                            // the outer assembly loop as well.
                            foreach (var tn in new[] { "Autodesk.AutoCAD.ApplicationServices.Application",
                                                       "Autodesk.AutoCAD.ApplicationServices.Core.Application" })
                            {
                                // Passing false makes a missing type come back as null instead of
                                // throwing, so the loop just moves on.
                                var t = a.GetType(tn, false);
                                if (t == null) continue;
                                // The method is looked up by name alone. If the lookup throws, the
                                // outer catch makes the result false.
                                var m = t.GetMethod("GetSystemVariable",
                                    BindingFlags.Public | BindingFlags.Static);
                                if (m != null) { _getSysVarCached = m; break; }
                            }
                            if (_getSysVarCached != null) break;
                        }
                    }
                    // No host method means dark, which is the default look.
                    if (_getSysVarCached == null) return false;

                    // The call is static, so the target is null. The single argument is the system
                    // variable name.
                    var v = _getSysVarCached.Invoke(null, new object[] { "COLORTHEME" });
                    if (v == null) return false;
                    // The value is parsed from its string form. A value that is not numeric leaves
                    // ct at 0, which reads as dark.
                    int ct = 0; int.TryParse(v.ToString(), out ct);
                    // Only 1 means light. For example, "1" gives true, while "0", "2" or an empty
                    // result all give false.
                    return ct == 1;
                }
                catch { return false; }
            }
        }

        // =====================================================================
        // TOOL PALETTE
        // =====================================================================

        /// <summary>Theme-aware surface colours for the tool windows. The dark
        /// set is the default look; the light set is the AutoCAD light UI.</summary>
        internal static class Tool
        {
            /// <summary>
            /// Each surface colour picks between the light and dark RGB on every access. For
            /// example, BgDark gives 248,250,252 when COLORTHEME is 1 and 15,23,42 otherwise.
            /// </summary>
            public static Color BgDark   => IsLight ? Color.FromRgb(248, 250, 252) : Color.FromRgb(15, 23, 42);    // #F8FAFC / #0F172A
            public static Color BgMedium => IsLight ? Color.FromRgb(241, 245, 249) : Color.FromRgb(30, 41, 59);    // #F1F5F9 / #1E293B
            public static Color BgLight  => IsLight ? Color.FromRgb(226, 232, 240) : Color.FromRgb(51, 65, 85);    // #E2E8F0 / #334155

            /// <summary>
            /// The accent colours stay the same in both themes, and so does TextMuted below.
            /// </summary>
            public static Color AccentBlue   => Color.FromRgb(56, 189, 248);
            public static Color AccentGreen  => Color.FromRgb(16, 185, 129);
            public static Color AccentOrange => Color.FromRgb(245, 158, 11);
            public static Color AccentPurple => Color.FromRgb(167, 139, 250);
            public static Color AccentRed    => Color.FromRgb(239, 68, 68);

            public static Color TextPrimary  => IsLight ? Color.FromRgb(15, 23, 42)    : Color.FromRgb(241, 245, 249);  // #0F172A / #F1F5F9
            public static Color TextMuted    => Color.FromRgb(100, 116, 139);
            public static Color Border       => IsLight ? Color.FromRgb(203, 213, 225) : Color.FromRgb(51, 65, 85);   // #CBD5E1 / #334155
        }

        // =====================================================================
        // LEGACY PALETTE
        // =====================================================================

        internal static class Palette
        {
            /// <summary>
            /// The light values match the Tool palette's light surfaces; only the dark values
            /// differ.
            /// </summary>
            public static Color BgDark      => IsLight ? Color.FromRgb(248, 250, 252) : Color.FromRgb(26, 29, 35);    // #F8FAFC / #1A1D23
            public static Color BgCard      => IsLight ? Color.FromRgb(241, 245, 249) : Color.FromRgb(35, 39, 48);    // #F1F5F9 / #232730
            public static Color BgHover     => IsLight ? Color.FromRgb(226, 232, 240) : Color.FromRgb(45, 51, 64);    // #E2E8F0 / #2D3340
            /// <summary>
            /// The teal accent does not change with the theme.
            /// </summary>
            public static Color Accent      => Color.FromRgb(62, 207, 142);   // Teal
            public static Color TextPrimary => IsLight ? Color.FromRgb(15, 23, 42)    : Color.FromRgb(232, 236, 244);  // #0F172A / #E8ECF4
            public static Color TextMuted   => IsLight ? Color.FromRgb(100, 116, 139) : Color.FromRgb(139, 149, 165);  // #64748B / #8B95A5
            public static Color BorderCol   => IsLight ? Color.FromRgb(203, 213, 225) : Color.FromRgb(45, 51, 64);    // #CBD5E1 / #2D3340
            public static Color DangerRed   => Color.FromRgb(207, 62, 62);    // #CF3E3E
        }

        // =====================================================================
        // LICENSING WINDOW PALETTE (Clean Slate theme)
        // =====================================================================

        internal static class Licensing
        {
            /// <summary>
            /// The light values reuse the same slate set as the Tool palette. The dark values are
            /// this palette's own.
            /// </summary>
            public static Color BgDark      => IsLight ? Color.FromRgb(248, 250, 252) : Color.FromRgb(26, 31, 46);    // #F8FAFC / #1A1F2E
            public static Color BgDarker    => IsLight ? Color.FromRgb(226, 232, 240) : Color.FromRgb(17, 24, 39);    // #E2E8F0 / #111827
            public static Color BorderDark  => IsLight ? Color.FromRgb(203, 213, 225) : Color.FromRgb(45, 53, 72);    // #CBD5E1 / #2D3548
            /// <summary>
            /// The accent and status colours here are the same in both themes.
            /// </summary>
            public static Color BlueAccent  => Color.FromRgb(59, 130, 246);   // #3B82F6
            public static Color BlueLighter => Color.FromRgb(96, 165, 250);   // #60A5FA
            public static Color GrayText    => IsLight ? Color.FromRgb(100, 116, 139) : Color.FromRgb(156, 163, 175); // #64748B / #9CA3AF
            public static Color DarkGrayText => IsLight ? Color.FromRgb(71, 85, 105)   : Color.FromRgb(107, 114, 128); // #475569 / #6B7280
            public static Color GreenText   => Color.FromRgb(34, 197, 94);    // #22C55E
            public static Color RedText     => Color.FromRgb(239, 68, 68);    // #EF4444
            public static Color DangerRed   => Color.FromRgb(220, 38, 38);    // #DC2626
            public static Color WarningAmber => Color.FromRgb(245, 158, 11);  // #F59E0B
            public static Color NotesText   => IsLight ? Color.FromRgb(55, 65, 81)     : Color.FromRgb(209, 213, 219); // #374151 / #D1D5DB
            public static Color PurplePro   => Color.FromRgb(139, 92, 246);   // #8B5CF6
        }

        // =====================================================================
        // HELPERS
        // =====================================================================

        public static SolidColorBrush Br(Color c) => new SolidColorBrush(c);

        // ── SECTION HEADER ────────────────────────────────────────────────
        public static TextBlock SectionHeader(string text, Color color) => new TextBlock
        {
            Text       = text.ToUpper(),
            FontSize   = 10,
            FontWeight = FontWeights.Bold,
            Foreground = Br(color),
            Margin     = new Thickness(0, 8, 0, 2)
        };

        // ── SMALL ACTION BUTTON ───────────────────────────────────────────
        public static Button SmallBtn(string text, Color? bg = null)
        {
            // When no colour is passed, the default is read from the Tool palette at call time, so
            // it matches the current theme.
            var bgColor = bg ?? Tool.BgLight;
            var btn = new Button
            {
                Content         = text,
                Padding         = new Thickness(14, 5, 14, 5),
                FontSize        = 11,
                Foreground      = Br(Tool.TextPrimary),
                Background      = Br(bgColor),
                BorderThickness = new Thickness(0),
                Margin          = new Thickness(0, 0, 6, 0),
                Cursor          = Cursors.Hand
            };
            // No hover colour is passed, so the template gets no mouse-over trigger. The button's
            // look comes only from the Background set above, through the template binding.
            ApplyBtnTemplate(btn, bgColor);
            return btn;
        }

        // ── PRIMARY ACTION BUTTON ─────────────────────────────────────────
        public static Button ActionBtn(string text, Color bg)
        {
            // The text is always white, whatever the theme, so bg needs enough contrast with white
            // in both themes.
            var btn = new Button
            {
                Content         = text,
                Padding         = new Thickness(22, 10, 22, 10),
                FontSize        = 13,
                FontWeight      = FontWeights.SemiBold,
                Foreground      = Br(Colors.White),
                Background      = Br(bg),
                BorderThickness = new Thickness(0),
                Cursor          = Cursors.Hand
            };
            // Same template path as SmallBtn, with no hover trigger.
            ApplyBtnTemplate(btn, bg);
            return btn;
        }

        // ── CONTROL TEMPLATE ──────────────────────────────────────────────
        public static void ApplyBtnTemplate(Button btn, Color bg,
            Color? hoverBorder = null)
        {
            // The template root is a Border that takes Background, BorderBrush, BorderThickness
            // and Padding from the button through template bindings. Later changes to those button
            // properties therefore still show.
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty,
                new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty,
                new TemplateBindingExtension(Control.BorderThicknessProperty));
            // The corner radius is fixed at 8 and is not bound, so it cannot be changed from the
            // button.
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(Border.PaddingProperty,
                new TemplateBindingExtension(Control.PaddingProperty));

            // Horizontal placement follows the button's HorizontalContentAlignment. Vertical
            // placement is always centred.
            var pres = new FrameworkElementFactory(typeof(ContentPresenter));
            pres.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            pres.SetValue(FrameworkElement.VerticalAlignmentProperty,
                VerticalAlignment.Center);

            border.AppendChild(pres);

            // Setting this template replaces the button's default chrome, including its built-in
            // hover and pressed visuals. The optional trigger below is the only mouse-over
            // feedback left.
            var template = new ControlTemplate(typeof(Button));
            template.VisualTree = border;

            // A trigger is built only when a hover colour is given. It sets the border to that
            // colour and the background to a tint of it.
            if (hoverBorder.HasValue)
            {
                var trigger = new Trigger { Property = Control.IsMouseOverProperty, Value = true };
                trigger.Setters.Add(new Setter(Control.BorderBrushProperty, Br(hoverBorder.Value)));
                // The tint is the hover colour at alpha 48 of 255, which is about 19% opaque. For
                // example, a hover colour of 56,189,248 gives ARGB 48,56,189,248.
                trigger.Setters.Add(new Setter(Control.BackgroundProperty,
                    Br(Color.FromArgb(48, hoverBorder.Value.R, hoverBorder.Value.G, hoverBorder.Value.B))));
                template.Triggers.Add(trigger);
            }

            btn.Template = template;
        }

        // ── TOOL WINDOW THEMING ───────────────────────────────────────────

        /// <summary>
        /// Apply the tool-window surface to a window. Sets Window.Background
        /// only — the Tool palette colours are theme-aware and resolve
        /// automatically when the window content is rebuilt.
        /// </summary>
        public static void ApplyToolWindow(System.Windows.Window window)
        {
            // The brushes are created from the theme at call time. Calling this again after a
            // theme switch picks up the new colours.
            window.Background = Br(Tool.BgDark);
            window.Foreground = Br(Tool.TextPrimary);
            window.FontFamily = new FontFamily("Segoe UI");
            window.FontSize   = 12;
        }

        // ── LICENSING WINDOW THEMING ─────────────────────────────────────

        /// <summary>
        /// Apply the licensing palette background. Foreground is left to inner
        /// controls so they can pick the right explicit brush.
        /// </summary>
        public static void ApplyLicensingWindow(System.Windows.Window window)
        {
            // Only the background is set here. Nested controls must set their own foreground
            // brushes from the Licensing palette.
            window.Background = Br(Licensing.BgDark);
        }

        /// <summary>Create a primary action button that follows the licensing palette.</summary>
        public static Button MakeLicensingButton(string text, Color bgColor)
        {
            // The button stretches to the width of its container, with a 6-unit gap above it, so
            // several of them stack as full-width rows.
            var btn = new Button
            {
                Content         = text,
                Padding         = new Thickness(20, 10, 20, 10),
                FontSize        = 13,
                FontWeight      = FontWeights.SemiBold,
                Background      = Br(bgColor),
                Foreground      = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor          = Cursors.Hand,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin          = new Thickness(0, 6, 0, 0),
            };
            // Uses the shared rounded template with no hover trigger.
            ApplyBtnTemplate(btn, bgColor);
            return btn;
        }

        // ── CONTROL STYLING ───────────────────────────────────────────────
        public static void StyleTextBox(TextBox tb)
        {
            // Only the colours are changed here; the control keeps its default template.
            tb.Background = Br(Tool.BgMedium);
            tb.Foreground = Br(Tool.TextPrimary);
            tb.BorderBrush = Br(Tool.Border);
        }

        public static void StyleComboBox(ComboBox cbo,
            Color highlightColor)
        {
            // These colours show through the custom template below only where the template binds
            // them.
            cbo.Background  = Br(Tool.BgMedium);
            cbo.Foreground  = Br(Tool.TextPrimary);
            cbo.BorderBrush = Br(Tool.Border);
            cbo.FontSize    = 11;

            // Item container style
            var itemStyle = new Style(typeof(ComboBoxItem));
            // This item style applies to every item container the combo box creates.
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Br(Tool.BgMedium)));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, Br(Tool.TextPrimary)));
            // BorderBrush matches the item background so no outline shows
            // around the dropdown items.
            itemStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Br(Tool.BgMedium)));
            // The items get compact padding of 6 left and right and 3 top and bottom.
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty,
                new Thickness(6, 3, 6, 3)));

            // An item under the mouse or keyboard focus gets the caller's highlight colour with
            // white text.
            var hlTrigger = new Trigger
            {
                Property = ComboBoxItem.IsHighlightedProperty,
                Value    = true
            };
            hlTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Br(highlightColor)));
            hlTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Br(Colors.White)));
            itemStyle.Triggers.Add(hlTrigger);

            // ComboBoxItem derives from ListBoxItem, so this IsSelected trigger applies to the
            // items. It is added after the highlight trigger, so an item that is both selected and
            // highlighted shows the selected colours.
            var selTrigger = new Trigger
            {
                Property = ListBoxItem.IsSelectedProperty,
                Value    = true
            };
            // The selected item's background is BgLight, which is one step lighter than the list
            // surface in dark mode and one step darker in light mode.
            selTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Br(Tool.BgLight)));
            // Selected text is white on the dark BgLight, and the dark primary text on the light
            // theme's pale grey.
            selTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Br(IsLight ? Tool.TextPrimary : Colors.White)));
            itemStyle.Triggers.Add(selTrigger);

            // This style is replaced wholesale, so calling the method again rebuilds it with the
            // current theme's brushes.
            cbo.ItemContainerStyle = itemStyle;

            // Control template with custom popup — fill the popup with the theme
            // surface colour so there's no white halo around the dropdown list.
            var comboTemplate = new ControlTemplate(typeof(ComboBox));

            // The grid cell holds three layers stacked in one place: the toggle surface, the
            // selected-item text on top of it, and the dropdown popup.
            var grid = new FrameworkElementFactory(typeof(Grid));
            // The toggle's IsChecked is two-way bound to this specific combo box instance rather
            // than to the templated parent. That means the template belongs to cbo alone and
            // should not be reused for another control.
            var toggleButton = new FrameworkElementFactory(typeof(ToggleButton));
            toggleButton.SetValue(Control.BackgroundProperty, Br(Tool.BgMedium));
            toggleButton.SetValue(Control.ForegroundProperty, Br(Tool.TextPrimary));
            toggleButton.SetValue(Control.BorderBrushProperty, Br(Tool.Border));
            toggleButton.SetValue(Control.BorderThicknessProperty, new Thickness(1));
            toggleButton.SetBinding(ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding("IsDropDownOpen") { Source = cbo, Mode = System.Windows.Data.BindingMode.TwoWay });
            grid.AppendChild(toggleButton);

            // The presenter shows SelectionBoxItem, which is the display form of the current
            // selection.
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty,
                new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
            content.SetValue(ContentPresenter.ContentTemplateSelectorProperty,
                new TemplateBindingExtension(ItemsControl.ItemTemplateSelectorProperty));
            // The 24-unit right margin keeps the selected text clear of the right edge of the
            // toggle.
            content.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 2, 24, 2));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The text layer ignores hit testing, so clicks on it fall through to the toggle
            // button underneath and open the list.
            content.SetValue(UIElement.IsHitTestVisibleProperty, false);
            grid.AppendChild(content);

            // The popup follows IsDropDownOpen one way. Opening and closing are driven through the
            // toggle's two-way binding and the combo box itself.
            var popup = new FrameworkElementFactory(typeof(Popup));
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.SetBinding(Popup.IsOpenProperty,
                new System.Windows.Data.Binding("IsDropDownOpen") { Source = cbo });
            // AllowsTransparency must be true for the Slide animation to run, and it also lets the
            // rounded border corners show without a square backdrop.
            popup.SetValue(Popup.AllowsTransparencyProperty, true);
            popup.SetValue(Popup.PopupAnimationProperty, PopupAnimation.Slide);

            var popupBorder = new FrameworkElementFactory(typeof(Border));
            popupBorder.SetValue(Border.BackgroundProperty, Br(Tool.BgMedium));
            popupBorder.SetValue(Border.BorderBrushProperty, Br(Tool.Border));
            popupBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            popupBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));

            // Lists taller than 300 units scroll instead of growing the popup.
            var scrollViewer = new FrameworkElementFactory(typeof(ScrollViewer));
            // The ItemsPresenter hosts the item containers, styled by the ItemContainerStyle set
            // above.
            var itemsPresenter = new FrameworkElementFactory(typeof(ItemsPresenter));
            scrollViewer.SetValue(FrameworkElement.MaxHeightProperty, 300.0);
            scrollViewer.AppendChild(itemsPresenter);

            popupBorder.AppendChild(scrollViewer);
            popup.AppendChild(popupBorder);

            grid.AppendChild(popup);

            // Assigning the template replaces the combo box's default template.
            comboTemplate.VisualTree = grid;
            cbo.Template = comboTemplate;
        }
    }
}
