/*
 * Builds the settings rail's controls in code rather than markup. InitializeComponent stacks four
 * settings sections and a diagnostics panel inside a scroll viewer, and each section is put
 * together from small factory helpers for headers, labelled value rows, sliders, toggles and
 * segmented radio buttons. Every input binds by a property-path string to the DataContext, so the
 * view model has to expose those names, and each slider's range object has to expose Minimum and
 * Maximum. Named inputs and buttons all go into one NameScope, which is attached to the control
 * and completed only after every section is built. Colours come from resource observables, so a
 * resource that changes later reaches the controls that use it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using Mosaic.App.ViewModels;

namespace Mosaic.App.Views;

public sealed partial class SettingsRail : UserControl
{
    /// <summary>
    /// Builds all sections before attaching and completing the name scope, because every builder
    /// registers its named controls in that scope and those registrations have to come before
    /// Complete. Horizontal scrolling is disabled so the sections wrap to the rail's width.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();
        ControlTheme? segment = FindSegmentTheme();

        var sections = new StackPanel { Margin = new Thickness(28, 24, 22, 32), Spacing = 26 };
        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = sections };
        var field = new Border { Child = scroller };
        BindResource(field, Border.BackgroundProperty, "RailField");
        Content = field;

        sections.Children.Add(BuildSourceSection(names));
        sections.Children.Add(BuildGridSection(names, segment));
        sections.Children.Add(BuildMatchingSection(names));
        sections.Children.Add(BuildTextSection(names, segment));
        sections.Children.Add(new DiagnosticsPanel());

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Looks in the control's own resources first and then in the application's. A missing
    /// resource, or one that is not a ControlTheme, gives null, and the segment buttons then keep
    /// their default theme.
    /// </summary>
    private ControlTheme? FindSegmentTheme()
    {
        // The same out variable is reused for the application lookup. The null-conditional with
        // "== true" makes a missing Application.Current count as not found.
        if (this.TryFindResource("Segment", out object? theme)
            || Application.Current?.TryFindResource("Segment", out theme) == true)
            return theme as ControlTheme;
        return null;
    }

    /// <summary>
    /// Instance method, unlike most builders, because it wires the instance click handlers for the
    /// two Choose buttons.
    /// </summary>
    private StackPanel BuildSourceSection(NameScope names)
    {
        var section = new StackPanel { Spacing = 12 };
        section.Children.Add(Header(Strings.SectionSource));
        section.Children.Add(Rule());

        var target = new StackPanel { Spacing = 4 };
        target.Children.Add(Caption(Strings.PhotoToRecreate));
        target.Children.Add(PathRow(names, "TargetPath", Strings.DropPhotograph, "BrowseTarget", OnBrowseTarget));
        Grid targetWarning = WarningRow("TargetWarning");
        targetWarning.Margin = new Thickness(0, 4, 0, 0);
        target.Children.Add(targetWarning);
        // The proxy option appears only while TargetWarning holds text, so it shows up together
        // with the warning row above it.
        CheckBox proxy = Toggle("UseTargetProxy", Strings.UseTargetProxy);
        proxy.Bind(Visual.IsVisibleProperty, new Binding("TargetWarning") { Converter = StringConverters.IsNotNullOrEmpty });
        target.Children.Add(proxy);
        section.Children.Add(target);

        var library = new StackPanel { Spacing = 4 };
        library.Children.Add(Caption(Strings.FolderOfPhotographs));
        library.Children.Add(PathRow(names, "LibraryPath", Strings.DropFolder, "BrowseLibrary", OnBrowseLibrary));
        section.Children.Add(library);

        return section;
    }

    private static StackPanel BuildGridSection(NameScope names, ControlTheme? segment)
    {
        var section = new StackPanel { Spacing = 12 };
        section.Children.Add(Header(Strings.SectionGrid));
        section.Children.Add(Rule());
        section.Children.Add(ValueRow(Strings.TilesAcross, "TilesAcross", null));
        // A tick of 1 snaps the slider to whole tile counts.
        section.Children.Add(RangeSlider(names, "TilesAcross", "TilesAcrossRange", "TilesAcross", 1));

        var sizeMode = new StackPanel { Orientation = Orientation.Horizontal };
        // Both buttons share one group and bind to PrintSize and its negation, so checking one
        // clears the other and sets the flag.
        sizeMode.Children.Add(Segment(segment, "SizeMode", "!PrintSize", Strings.SizePixels, false));
        sizeMode.Children.Add(Segment(segment, "SizeMode", "PrintSize", Strings.SizePrint, true));
        section.Children.Add(sizeMode);

        var pixels = new StackPanel { Spacing = 12 };
        // The pixel and print panels bind to PrintSize and its negation, so only one of them is
        // visible at a time.
        pixels.Bind(Visual.IsVisibleProperty, new Binding("!PrintSize"));
        pixels.Children.Add(ValueRow(Strings.LongestEdge, "LongestEdgePixels", null));
        pixels.Children.Add(RangeSlider(names, "LongestEdgePixels", "LongestEdgePixelsRange", "LongestEdgePixels", 100));
        section.Children.Add(pixels);

        var print = new StackPanel { Spacing = 12 };
        print.Bind(Visual.IsVisibleProperty, new Binding("PrintSize"));
        // F1 shows one decimal, so 12.34 inches reads "12.3".
        print.Children.Add(ValueRow(Strings.LongestEdgeInches, "LongestEdgeInches", "{0:F1}"));
        print.Children.Add(RangeSlider(names, "LongestEdgeInches", "LongestEdgeInchesRange", "LongestEdgeInches", 0.5));
        print.Children.Add(ValueRow(Strings.ResolutionDpi, "Dpi", "{0:F0}"));
        print.Children.Add(RangeSlider(names, "Dpi", "DpiRange", "Dpi", 1));
        section.Children.Add(print);

        section.Children.Add(Toggle("ExportManifest", Strings.WriteManifest));

        var summary = new TextBlock();
        summary.Classes.Add("caption");
        summary.Classes.Add("numeric");
        // The estimate text comes straight from the view model with no formatting applied here.
        summary.Bind(TextBlock.TextProperty, new Binding("ResolutionEstimate"));
        BindResource(summary, TextBlock.ForegroundProperty, "RailInkMuted");
        section.Children.Add(summary);

        return section;
    }

    private static StackPanel BuildMatchingSection(NameScope names)
    {
        var section = new StackPanel { Spacing = 12 };
        section.Children.Add(Header(Strings.SectionMatching));
        section.Children.Add(Rule());

        section.Children.Add(ValueRow(Strings.ColourCorrection, "ColorCorrectionBlend", "{0:F2}"));
        // Unlike the RangeSlider controls, this slider has a fixed 0 to 1 range and no snapping.
        // Its row shows two decimals, for example 0.35.
        var blend = new Slider { Name = "ColorCorrectionBlend" };
        names.Register("ColorCorrectionBlend", blend);
        blend.Minimum = 0;
        blend.Maximum = 1;
        blend.Bind(RangeBase.ValueProperty, new Binding("ColorCorrectionBlend"));
        section.Children.Add(blend);

        section.Children.Add(ValueRow(Strings.Variety, "GlobalReuseWeight", "{0:F1}"));
        // A null tick leaves snapping off, so both reuse weights move continuously.
        section.Children.Add(RangeSlider(names, "GlobalReuseWeight", "GlobalReuseWeightRange", "GlobalReuseWeight", null));

        section.Children.Add(ValueRow(Strings.AvoidRepeats, "LocalReuseWeight", "{0:F1}"));
        section.Children.Add(RangeSlider(names, "LocalReuseWeight", "LocalReuseWeightRange", "LocalReuseWeight", null));

        section.Children.Add(Toggle("CollapseNearDuplicates", Strings.CollapseDuplicates));

        return section;
    }

    private StackPanel BuildTextSection(NameScope names, ControlTheme? segment)
    {
        var section = new StackPanel { Spacing = 12 };
        section.Children.Add(Header(Strings.TextTiles));
        section.Children.Add(Rule());

        var textMode = new StackPanel { Orientation = Orientation.Horizontal };
        // All three buttons share the TextMode group, and each binds to its own boolean. Only the
        // first is not joined, so the later two overlap the border of the button to their left.
        textMode.Children.Add(Segment(segment, "TextMode", "TextNever", Strings.TextNever, false));
        textMode.Children.Add(Segment(segment, "TextMode", "TextInGaps", Strings.TextInGaps, true));
        textMode.Children.Add(Segment(segment, "TextMode", "TextWhereverTheyHelp", Strings.TextWhereverHelpful, true));
        section.Children.Add(textMode);

        var words = new StackPanel { Spacing = 4 };
        // The whole word-list block, including its note and import button, is hidden while
        // TextNever is true.
        words.Bind(Visual.IsVisibleProperty, new Binding("!TextNever"));
        words.Children.Add(Caption(Strings.WordList));

        var wordBox = new TextBox { Name = "Words" };
        names.Register("Words", wordBox);
        wordBox.Bind(TextBox.TextProperty, new Binding("Words"));
        // AcceptsReturn makes Enter insert a line break in the box instead of going to another
        // control.
        wordBox.AcceptsReturn = true;
        wordBox.MinHeight = 84;
        wordBox.TextWrapping = TextWrapping.Wrap;
        wordBox.VerticalContentAlignment = VerticalAlignment.Top;
        wordBox.PlaceholderText = Strings.WordListHint;
        words.Children.Add(wordBox);

        words.Children.Add(WarningRow("WordListNote"));

        var import = new Button { Name = "ImportWords" };
        names.Register("ImportWords", import);
        import.Click += OnImportWords;
        import.Content = Strings.ImportWordList;
        import.HorizontalAlignment = HorizontalAlignment.Left;
        import.Margin = new Thickness(0, 6, 0, 0);
        words.Children.Add(import);

        section.Children.Add(words);

        return section;
    }

    /// <summary>
    /// Binds to the resource observable rather than a one-time lookup, so a later change to the
    /// resource updates the property.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
        => control.Bind(property, control.GetResourceObservable(key));

    private static TextBlock Header(string text)
    {
        var header = new TextBlock();
        header.Classes.Add("header");
        header.Text = text;
        BindResource(header, TextBlock.ForegroundProperty, "RailInk");
        return header;
    }

    private static Border Rule()
    {
        var rule = new Border { Height = 1 };
        BindResource(rule, Border.BackgroundProperty, "RailRuleQuiet");
        return rule;
    }

    private static TextBlock Caption(string text)
    {
        var caption = new TextBlock();
        caption.Classes.Add("caption");
        caption.Text = text;
        BindResource(caption, TextBlock.ForegroundProperty, "RailInkMuted");
        return caption;
    }

    /// <summary>
    /// The text box fills the remaining width and the button takes its own size. Only the button is
    /// named and registered, and its label is always Strings.Choose.
    /// </summary>
    private static Grid PathRow(NameScope names, string path, string watermark, string buttonName, EventHandler<RoutedEventArgs> onClick)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };

        var box = new TextBox();
        Grid.SetColumn(box, 0);
        // The path text is two-way only if the view model property and the TextBox default allow
        // it; no binding mode is set here.
        box.Bind(TextBox.TextProperty, new Binding(path));
        box.PlaceholderText = watermark;
        row.Children.Add(box);

        var button = new Button();
        Grid.SetColumn(button, 1);
        button.Name = buttonName;
        names.Register(buttonName, button);
        button.Click += onClick;
        button.Content = Strings.Choose;
        row.Children.Add(button);

        return row;
    }

    private static Grid WarningRow(string path)
    {
        // The fixed 14-unit first column holds the warning mark. The row hides itself whenever the
        // bound string is null or empty, so a caller only has to clear the string to remove the
        // warning.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*") };
        row.Bind(Visual.IsVisibleProperty, new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty });

        var mark = new Avalonia.Controls.Shapes.Path();
        Grid.SetColumn(mark, 0);
        // The mark is drawn as a stroked outline whose colour comes from the RailWarning resource.
        mark.Data = Mosaic.App.Theme.Marks.Warning;
        BindResource(mark, Avalonia.Controls.Shapes.Shape.StrokeProperty, "RailWarning");
        mark.StrokeThickness = 1.2;
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new Thickness(0, 3, 0, 0);
        row.Children.Add(mark);

        var message = new TextBlock();
        Grid.SetColumn(message, 1);
        message.Classes.Add("caption");
        message.TextWrapping = TextWrapping.Wrap;
        message.Bind(TextBlock.TextProperty, new Binding(path));
        BindResource(message, TextBlock.ForegroundProperty, "RailWarning");
        row.Children.Add(message);

        return row;
    }

    /// <summary>
    /// A null format leaves the bound value's default text. A format such as "{0:F0}" shows a DPI
    /// of 299.6 as "300".
    /// </summary>
    private static Grid ValueRow(string label, string path, string? format)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };

        var name = new TextBlock();
        Grid.SetColumn(name, 0);
        name.Classes.Add("small");
        name.Text = label;
        name.VerticalAlignment = VerticalAlignment.Center;
        BindResource(name, TextBlock.ForegroundProperty, "RailInk");
        row.Children.Add(name);

        var value = new TextBlock();
        Grid.SetColumn(value, 1);
        value.Classes.Add("small");
        value.Classes.Add("numeric");
        value.Classes.Add("strong");
        value.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
        value.VerticalAlignment = VerticalAlignment.Center;
        BindResource(value, TextBlock.ForegroundProperty, "RailInk");
        row.Children.Add(value);

        return row;
    }

    /// <summary>
    /// The same name is used for the control's Name and for its NameScope registration. Minimum and
    /// Maximum are read as subproperties of the object at rangePath, for example
    /// "DpiRange.Minimum".
    /// </summary>
    private static Slider RangeSlider(NameScope names, string name, string rangePath, string valuePath, double? tick)
    {
        var slider = new Slider { Name = name };
        names.Register(name, slider);
        slider.Bind(RangeBase.MinimumProperty, new Binding(rangePath + ".Minimum"));
        slider.Bind(RangeBase.MaximumProperty, new Binding(rangePath + ".Maximum"));
        // Unwraps the nullable tick. When a tick is given, the slider snaps to steps of that size,
        // such as half-inch steps for a tick of 0.5.
        if (tick is { } frequency)
        {
            slider.TickFrequency = frequency;
            slider.IsSnapToTickEnabled = true;
        }
        slider.Bind(RangeBase.ValueProperty, new Binding(valuePath));
        return slider;
    }

    /// <summary>
    /// GroupName links the buttons, so checking one clears the others. That in turn clears the
    /// bound booleans of the other buttons.
    /// </summary>
    private static RadioButton Segment(ControlTheme? theme, string group, string path, string content, bool joined)
    {
        var radio = new RadioButton { Theme = theme, GroupName = group };
        radio.Bind(ToggleButton.IsCheckedProperty, new Binding(path));
        radio.Content = content;
        if (joined)
            radio.Margin = new Thickness(-1, 0, 0, 0);
        return radio;
    }

    /// <summary>
    /// Binds IsChecked directly to a boolean path on the view model, with the label taken from the
    /// content string.
    /// </summary>
    private static CheckBox Toggle(string path, string content)
    {
        var toggle = new CheckBox();
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(path));
        toggle.Content = content;
        return toggle;
    }
}
