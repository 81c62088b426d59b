/*
 * Builds the themed WPF controls and window shell for the settings dialogs entirely in code:
 * buttons, labels, cards, drop-downs, tab headers, number rows and a message box. Apply turns a
 * window into a borderless frame with its own header and installs implicit styles for common
 * control types. It then returns a scrolling StackPanel that callers fill with rows made by the
 * other factories. Most colours come from dynamic resource references to Theme keys, so changing
 * those resources recolours open windows. The static brushes supply a few fixed accents, such as
 * the hover border, the selected tab border and the slider knob. ShowMessage builds a modal dialog
 * on top of Apply and reports which button ended it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace DalleRio;

/// <summary>
/// The resource keys used are ThemeBackground, ThemePanel, ThemeForeground, ThemeAccent,
/// ThemeButton, ThemeSelection and ThemeMuted. They are resolved by dynamic lookup up the element
/// tree and into application resources, so they must be defined there for a reference to yield a
/// colour. Renaming a key here without renaming its definition leaves that property without its
/// theme colour.
/// </summary>
internal static class SettingsVisuals
{
    /// <summary>
    /// Fixed colours shared by every caller; each field holds one brush instance, so changing one
    /// of them changes it for every control that uses it.
    /// </summary>
    internal static readonly Brush Background = Brush(10,24,42), Panel = Brush(16,42,65), Cyan = Brush(39,202,250), Foreground = Brush(230,244,255), Muted = Brush(155,185,208);
    /// <summary>
    /// Returns a new brush on each call, so two calls with the same numbers never share an
    /// instance.
    /// </summary>
    private static SolidColorBrush Brush(byte r,byte g,byte b)=>new(Color.FromRgb(r,g,b));
    /// <summary>
    /// The custom template is a rounded Border named "border" whose background, border brush and
    /// thickness follow the button's own properties, with the content centred inside. The accent
    /// flag only switches the background key from ThemeButton to ThemeAccent; ShowMessage uses it
    /// for Yes and OK.
    /// </summary>
    internal static Button Button(string label,bool accent=false)
    {
        var button=new Button{Content=label,Padding=new Thickness(14,7,14,7),MinHeight=33,Foreground=Foreground,Background=accent?Brush(17,105,151):Panel,BorderBrush=accent?Cyan:Brush(49,101,138),BorderThickness=new(1),Margin=new(4,3,4,3),Cursor=Cursors.Hand};
        var template=new ControlTemplate(typeof(Button));
        var border=new FrameworkElementFactory(typeof(Border),"border");
        border.SetBinding(Border.BackgroundProperty,new Binding("Background"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        border.SetBinding(Border.BorderBrushProperty,new Binding("BorderBrush"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        border.SetBinding(Border.BorderThicknessProperty,new Binding("BorderThickness"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        border.SetValue(Border.CornerRadiusProperty,new CornerRadius(7));
        var content=new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
        content.SetBinding(TextElement.ForegroundProperty,new Binding("Foreground"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        // The border is the template's root, and the hover trigger below finds it by the name
        // "border", so that name must match in both places.
        border.AppendChild(content);template.VisualTree=border;
        // The hover setters target the border itself, so they outrank its template bindings and
        // show even while the button's own colours are local resource references.
        template.Triggers.Add(new Trigger(){Property=UIElement.IsMouseOverProperty,Value=true,Setters={new Setter(Border.BackgroundProperty,new DynamicResourceExtension("ThemeSelection"),"border"),new Setter(Border.BorderBrushProperty,Cyan,"border")}});
        button.Template=template;
        // These resource references replace the Foreground, Background and BorderBrush set in the
        // initializer above, so the theme keys decide the colours. The initializer's other values,
        // such as padding, height, margin, thickness and cursor, stay in effect.
        button.SetResourceReference(Control.ForegroundProperty,"ThemeForeground");button.SetResourceReference(Control.BackgroundProperty,accent?"ThemeAccent":"ThemeButton");button.SetResourceReference(Control.BorderBrushProperty,"ThemeAccent");
        return button;
    }
    /// <summary>
    /// Heading labels use 14pt semibold text in ThemeAccent, and plain labels use 12pt normal text
    /// in ThemeForeground. Both get 5px top and bottom margins and centre vertically, which lines
    /// them up with the text box in a Number row.
    /// </summary>
    internal static TextBlock Label(string label,bool heading=false)
    {
        var text=new TextBlock{Text=label,FontWeight=heading?FontWeights.SemiBold:FontWeights.Normal,FontSize=heading?14:12,Margin=new(0,5,0,5),VerticalAlignment=VerticalAlignment.Center};
        text.SetResourceReference(TextBlock.ForegroundProperty,heading?"ThemeAccent":"ThemeForeground");
        return text;
    }
    /// <summary>
    /// Wraps one element in a rounded, padded panel with a 10px gap below it, so cards stacked in a
    /// StackPanel stay apart.
    /// </summary>
    internal static Border Card(UIElement child)
    {
        var card=new Border{Child=child,BorderThickness=new(1),CornerRadius=new(9),Padding=new(15),Margin=new(0,0,0,10)};
        card.SetResourceReference(Border.BackgroundProperty,"ThemePanel");card.SetResourceReference(Border.BorderBrushProperty,"ThemeAccent");
        return card;
    }
    /// <summary>
    /// Adds the strings in order and selects the one equal to selected. If nothing matches, the
    /// first item is selected: items "Low" and "High" with selected "Max" end on "Low". With no
    /// items, nothing is selected. The item style goes into this box's own resources, so it affects
    /// only this box.
    /// </summary>
    internal static ComboBox Choice(IEnumerable<string> items,string selected)
    {
        var box=new ComboBox{MinHeight=32,Foreground=Foreground,Background=Panel,BorderBrush=Brush(49,101,138),Padding=new(7,4,7,4),Margin=new(0,4,0,10)};
        box.Resources.Add(typeof(ComboBoxItem),ComboItemStyle());
        box.Template=ComboTemplate();
        box.SetResourceReference(Control.BackgroundProperty,"ThemePanel");
        box.SetResourceReference(Control.ForegroundProperty,"ThemeForeground");
        box.SetResourceReference(Control.BorderBrushProperty,"ThemeAccent");
        foreach(var i in items)box.Items.Add(i);box.SelectedItem=selected;if(box.SelectedIndex<0&&box.Items.Count>0)box.SelectedIndex=0;return box;
    }
    /// <summary>
    /// Builds a new Style on each call. Items use ThemePanel and ThemeForeground, and switch to
    /// ThemeSelection while highlighted by mouse or keyboard.
    /// </summary>
    private static Style ComboItemStyle()
    {
        var style=new Style(typeof(ComboBoxItem));
        style.Setters.Add(new Setter(Control.BackgroundProperty,new DynamicResourceExtension("ThemePanel")));
        style.Setters.Add(new Setter(Control.ForegroundProperty,new DynamicResourceExtension("ThemeForeground")));
        style.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(9,6,9,6)));
        style.Triggers.Add(new Trigger(){Property=ComboBoxItem.IsHighlightedProperty,Value=true,Setters=
        {
            new Setter(Control.BackgroundProperty,new DynamicResourceExtension("ThemeSelection")),
            new Setter(Control.ForegroundProperty,new DynamicResourceExtension("ThemeForeground"))
        }});
        return style;
    }
    /// <summary>
    /// In a Grid, later children draw above earlier ones. From bottom to top, the layers are the
    /// rounded background, the selected item's content, the arrow glyph, a nearly transparent
    /// toggle covering the whole box, and the drop-down popup.
    /// </summary>
    private static ControlTemplate ComboTemplate()
    {
        var frame=new FrameworkElementFactory(typeof(Grid));
        var back=new FrameworkElementFactory(typeof(Border));
        back.SetBinding(Border.BackgroundProperty,new Binding("Background"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        back.SetBinding(Border.BorderBrushProperty,new Binding("BorderBrush"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        back.SetValue(Border.BorderThicknessProperty,new Thickness(1));back.SetValue(Border.CornerRadiusProperty,new CornerRadius(6));frame.AppendChild(back);
        var label=new FrameworkElementFactory(typeof(ContentPresenter));
        // The 30px right margin keeps the selected text clear of the arrow drawn at the right
        // edge.
        label.SetValue(ContentPresenter.MarginProperty,new Thickness(10,5,30,5));
        label.SetValue(ContentPresenter.VerticalAlignmentProperty,VerticalAlignment.Center);
        label.SetBinding(TextElement.ForegroundProperty,new Binding("Foreground"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        label.SetValue(ContentPresenter.IsHitTestVisibleProperty,false);
        // SelectionBoxItem is what the ComboBox exposes for display in its closed state; for the
        // string items used here, it is the selected string itself.
        label.SetBinding(ContentPresenter.ContentProperty,new Binding("SelectionBoxItem"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        frame.AppendChild(label);
        var arrow=new FrameworkElementFactory(typeof(TextBlock));
        arrow.SetValue(TextBlock.TextProperty,"⌄");
        arrow.SetBinding(TextBlock.ForegroundProperty,new Binding("Foreground"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        arrow.SetValue(TextBlock.FontSizeProperty,17.0);arrow.SetValue(Control.HorizontalAlignmentProperty,HorizontalAlignment.Right);
        arrow.SetValue(Control.VerticalAlignmentProperty,VerticalAlignment.Center);arrow.SetValue(Control.MarginProperty,new Thickness(0,0,10,0));arrow.SetValue(UIElement.IsHitTestVisibleProperty,false);frame.AppendChild(arrow);
        // The toggle is what the user actually clicks. Appended after the label and arrow, it lies
        // on top of them, and at 0.01 opacity it is almost invisible but still takes clicks. The
        // two-way binding opens the list on click and unchecks the toggle when the ComboBox closes
        // the list itself, for example after a selection.
        var toggle=new FrameworkElementFactory(typeof(ToggleButton));
        toggle.SetValue(Control.BackgroundProperty,Brush(0,0,0));toggle.SetValue(Control.BorderThicknessProperty,new Thickness(0));
        toggle.SetValue(UIElement.OpacityProperty,.01);
        toggle.SetBinding(ToggleButton.IsCheckedProperty,new Binding("IsDropDownOpen"){RelativeSource=new(RelativeSourceMode.TemplatedParent),Mode=BindingMode.TwoWay});
        frame.AppendChild(toggle);
        var popup=new FrameworkElementFactory(typeof(Popup));
        // The ComboBox looks up a template part by the name PART_Popup, so this name must stay
        // exactly as written.
        popup.SetValue(FrameworkElement.NameProperty,"PART_Popup");
        popup.SetValue(Popup.PlacementProperty,PlacementMode.Bottom);
        popup.SetValue(Popup.AllowsTransparencyProperty,true);
        // Opens and closes with IsDropDownOpen, the same property the toggle drives.
        popup.SetBinding(Popup.IsOpenProperty,new Binding("IsDropDownOpen"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        var border=new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty,new Binding("Background"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        border.SetBinding(Border.BorderBrushProperty,new Binding("BorderBrush"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        border.SetValue(Border.BorderThicknessProperty,new Thickness(1));
        // The list is at least 180px wide; the 260px height cap on the ScrollViewer below makes
        // longer lists scroll.
        border.SetValue(FrameworkElement.MinWidthProperty,180.0);
        var scroll=new FrameworkElementFactory(typeof(ScrollViewer));scroll.SetValue(FrameworkElement.MaxHeightProperty,260.0);
        // The ItemsPresenter is where the ComboBox places its generated items; without it, the
        // open list would show nothing.
        var itemsHost=new FrameworkElementFactory(typeof(ItemsPresenter));
        scroll.AppendChild(itemsHost);
        border.AppendChild(scroll);popup.AppendChild(border);frame.AppendChild(popup);
        return new(typeof(ComboBox)){VisualTree=frame};
    }
    /// <summary>
    /// Gives each tab header of the given TabControl a border rounded only at the top, with the
    /// Header shown inside. Headers are ThemePanel normally, and ThemeSelection with a Cyan border
    /// when selected. Only this TabControl is affected, because the style goes into its
    /// ItemContainerStyle.
    /// </summary>
    internal static void StyleTabs(TabControl tabs)
    {
        var style=new Style(typeof(TabItem));
        style.Setters.Add(new Setter(Control.BackgroundProperty,new DynamicResourceExtension("ThemePanel")));
        style.Setters.Add(new Setter(Control.ForegroundProperty,new DynamicResourceExtension("ThemeForeground")));
        style.Setters.Add(new Setter(Control.BorderBrushProperty,Brush(51,102,136)));
        style.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(15,9,15,9)));style.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(0,0,5,0)));
        style.Triggers.Add(new Trigger(){Property=TabItem.IsSelectedProperty,Value=true,Setters=
        {
            new Setter(Control.BackgroundProperty,new DynamicResourceExtension("ThemeSelection")),
            new Setter(Control.ForegroundProperty,new DynamicResourceExtension("ThemeForeground")),new Setter(Control.BorderBrushProperty,Cyan)
        }});
        // The template's border binds to the TabItem's Background and BorderBrush, so the style
        // trigger above changes a header's look by changing those two properties. The template
        // itself is applied through a setter in the same style.
        var template=new ControlTemplate(typeof(TabItem));var border=new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty,new Binding("Background"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        border.SetBinding(Border.BorderBrushProperty,new Binding("BorderBrush"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        border.SetValue(Border.BorderThicknessProperty,new Thickness(1));border.SetValue(Border.CornerRadiusProperty,new CornerRadius(6,6,0,0));
        // ContentSource "Header" makes the presenter show the TabItem's Header rather than its
        // page content.
        var content=new FrameworkElementFactory(typeof(ContentPresenter));content.SetValue(ContentPresenter.ContentSourceProperty,"Header");
        content.SetValue(FrameworkElement.MarginProperty,new Thickness(14,8,14,8));content.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);
        border.AppendChild(content);template.VisualTree=border;style.Setters.Add(new Setter(Control.TemplateProperty,template));
        tabs.ItemContainerStyle=style;
    }
    /// <summary>
    /// Parses the XAML on every call, so each caller gets its own Style. Its thumb and track
    /// colours are fixed and do not follow the Theme keys. IsDirectionReversed puts the minimum at
    /// the top of a vertical bar, and the page areas are invisible repeat buttons that still
    /// respond to clicks.
    /// </summary>
    private static Style ScrollBarStyle()=>(Style)XamlReader.Parse("""
        <Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='{x:Type ScrollBar}' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
          <Setter Property='Background' Value='#0A182A'/><Setter Property='Width' Value='10'/>
          <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type ScrollBar}'>
            <Grid Background='{TemplateBinding Background}'>
              <Track x:Name='PART_Track' IsDirectionReversed='True' Orientation='{TemplateBinding Orientation}'>
                <Track.DecreaseRepeatButton><RepeatButton Command='ScrollBar.PageUpCommand' Opacity='0' Focusable='False'/></Track.DecreaseRepeatButton>
                <Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='{x:Type Thumb}'><Border Background='#267EA5' CornerRadius='5' Margin='2,1'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>
                <Track.IncreaseRepeatButton><RepeatButton Command='ScrollBar.PageDownCommand' Opacity='0' Focusable='False'/></Track.IncreaseRepeatButton>
              </Track>
            </Grid>
          </ControlTemplate></Setter.Value></Setter>
        </Style>
        """);
    /// <summary>
    /// Adds a labelled number entry to parent: a row holding the label and a 90px text box, then a
    /// slider underneath, and returns both controls. The handlers below keep the two in step; the
    /// slider may hold fractional values, while the text always shows the value rounded to a whole
    /// number.
    /// </summary>
    internal static (Slider Slider,TextBox Text) Number(StackPanel parent,string label,double value,double min,double max,double step,string unit)
    {
        var row=new Grid{Margin=new Thickness(0,8,0,3)};row.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
        row.ColumnDefinitions.Add(new(){Width=new(90)});row.Children.Add(Label(label));
        var box=new TextBox{Text=value.ToString(CultureInfo.InvariantCulture),Padding=new(5),HorizontalContentAlignment=HorizontalAlignment.Right};
        box.SetResourceReference(TextBox.ForegroundProperty,"ThemeForeground");box.SetResourceReference(TextBox.BackgroundProperty,"ThemeBackground");box.SetResourceReference(TextBox.BorderBrushProperty,"ThemeAccent");
        Grid.SetColumn(box,1);row.Children.Add(box);parent.Children.Add(row);
        // The starting slider value is clamped into min..max. With snapping off, dragging gives
        // fractional values; step sets the arrow-key change and five times step sets the page
        // change, so step 2 gives SmallChange 2 and LargeChange 10.
        var slider=new Slider{Minimum=min,Maximum=max,Value=Math.Clamp(value,min,max),TickFrequency=step,IsSnapToTickEnabled=false,SmallChange=step,LargeChange=step*5,Margin=new(3,2,3,12),Foreground=Cyan};
        // Both handlers share this flag so that one update does not trigger the other: setting
        // slider.Value from the text box would otherwise run the ValueChanged handler and rewrite
        // the text in the middle of the update.
        var updating=false;
        // Math.Round uses banker's rounding, so a slider value of 2.5 shows as "2" and 3.5 shows
        // as "4".
        slider.ValueChanged+=(_,_)=>{if(updating)return;updating=true;box.Text=Math.Round(slider.Value).ToString(CultureInfo.InvariantCulture);updating=false;};
        // Runs only when the box loses focus and its text parses as an invariant-culture number.
        // With min 0 and max 100, typing "150" moves the slider to 100 and rewrites the text as
        // "100"; typing "abc" leaves both the text and the slider unchanged.
        box.LostFocus+=(_,_)=>{if(double.TryParse(box.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var typed)){updating=true;slider.Value=Math.Clamp(typed,min,max);box.Text=Math.Round(slider.Value).ToString(CultureInfo.InvariantCulture);updating=false;}};
        // This style sits in the slider's own resources, so it replaces only this slider's knob,
        // with a 15px round Cyan border.
        var thumb=new Style(typeof(Thumb));
        var thumbTemplate=new ControlTemplate(typeof(Thumb));var knob=new FrameworkElementFactory(typeof(Border));
        knob.SetValue(FrameworkElement.WidthProperty,15.0);knob.SetValue(FrameworkElement.HeightProperty,15.0);knob.SetValue(Border.CornerRadiusProperty,new CornerRadius(8));
        knob.SetValue(Border.BackgroundProperty,Cyan);knob.SetValue(Border.BorderBrushProperty,Brush(173,235,255));knob.SetValue(Border.BorderThicknessProperty,new Thickness(1));
        thumbTemplate.VisualTree=knob;thumb.Setters.Add(new Setter(Control.TemplateProperty,thumbTemplate));slider.Resources.Add(typeof(Thumb),thumb);
        parent.Children.Add(slider);return(slider,box);
    }
    /// <summary>
    /// Parses the field as a whole number in the current culture and accepts it only within
    /// min..max inclusive. Anything else, including empty text or "2.5", throws an Exception naming
    /// the label and range; for example, label "Width" with 1 and 4096 gives "Width must be between
    /// 1 and 4096."
    /// </summary>
    internal static int Value(TextBox field,int min,int max,string label){if(!int.TryParse(field.Text,out var value)||value<min||value>max)throw new Exception($"{label} must be between {min} and {max}.");return value;}
    /// <summary>
    /// Puts implicit styles, keyed by control type, into the window's resources, so controls in
    /// that window without a style of their own pick them up. Each style is first built with the
    /// static brushes, and then its first one or two setters are swapped for dynamic references to
    /// Theme keys.
    /// </summary>
    private static void InstallDialogStyles(Window window)
    {
        var text=new Style(typeof(TextBox));
        text.Setters.Add(new Setter(Control.BackgroundProperty,Background));
        text.Setters.Add(new Setter(Control.ForegroundProperty,Foreground));
        text.Setters.Add(new Setter(Control.BorderBrushProperty,Brush(55,116,153)));
        text.Setters.Add(new Setter(Control.BorderThicknessProperty,new Thickness(1)));
        text.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(8,6,8,6)));
        text.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty,Cyan));
        // The swaps go by index, so Background must stay the first setter and Foreground the
        // second; reordering the Add calls would give a theme key to the wrong property. Replacing
        // setters only works here, before the style is put into use and sealed.
        text.Setters[0]=new Setter(Control.BackgroundProperty,new DynamicResourceExtension("ThemeBackground"));text.Setters[1]=new Setter(Control.ForegroundProperty,new DynamicResourceExtension("ThemeForeground"));window.Resources[typeof(TextBox)]=text;
        var password=new Style(typeof(PasswordBox));
        password.Setters.Add(new Setter(Control.BackgroundProperty,Background));
        password.Setters.Add(new Setter(Control.ForegroundProperty,Foreground));
        password.Setters.Add(new Setter(Control.BorderBrushProperty,Brush(55,116,153)));
        password.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(8,6,8,6)));
        password.Setters[0]=new Setter(Control.BackgroundProperty,new DynamicResourceExtension("ThemeBackground"));password.Setters[1]=new Setter(Control.ForegroundProperty,new DynamicResourceExtension("ThemeForeground"));window.Resources[typeof(PasswordBox)]=password;
        var combo=new Style(typeof(ComboBox));
        combo.Setters.Add(new Setter(Control.BackgroundProperty,Panel));
        combo.Setters.Add(new Setter(Control.ForegroundProperty,Foreground));
        combo.Setters.Add(new Setter(Control.BorderBrushProperty,Brush(55,116,153)));
        // Uses the same ComboTemplate layout as Choice, so plain ComboBoxes in the window match
        // the ones Choice builds.
        combo.Setters.Add(new Setter(Control.TemplateProperty,ComboTemplate()));
        combo.Setters.Add(new Setter(FrameworkElement.MinHeightProperty,31.0));
        combo.Setters[0]=new Setter(Control.BackgroundProperty,new DynamicResourceExtension("ThemePanel"));combo.Setters[1]=new Setter(Control.ForegroundProperty,new DynamicResourceExtension("ThemeForeground"));window.Resources[typeof(ComboBox)]=combo;
        window.Resources[typeof(ComboBoxItem)]=ComboItemStyle();
        var button=new Style(typeof(Button));
        button.Setters.Add(new Setter(Control.BackgroundProperty,Panel));
        button.Setters.Add(new Setter(Control.ForegroundProperty,Foreground));
        button.Setters.Add(new Setter(Control.BorderBrushProperty,Brush(55,116,153)));
        button.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(11,6,11,6)));
        button.Setters.Add(new Setter(FrameworkElement.MinHeightProperty,30.0));
        button.Setters[0]=new Setter(Control.BackgroundProperty,new DynamicResourceExtension("ThemeButton"));button.Setters[1]=new Setter(Control.ForegroundProperty,new DynamicResourceExtension("ThemeForeground"));window.Resources[typeof(Button)]=button;
        var check=new Style(typeof(CheckBox));
        check.Setters.Add(new Setter(Control.ForegroundProperty,Foreground));
        check.Setters.Add(new Setter(Control.BackgroundProperty,Panel));
        check.Setters.Add(new Setter(Control.BorderBrushProperty,Cyan));
        // Only the Foreground setter, at index 0, is swapped here, so check boxes keep the static
        // Panel background and Cyan border.
        check.Setters[0]=new Setter(Control.ForegroundProperty,new DynamicResourceExtension("ThemeForeground"));window.Resources[typeof(CheckBox)]=check;
        var label=new Style(typeof(Label));
        label.Setters.Add(new Setter(Control.ForegroundProperty,Muted));
        // Applies to Label controls only; the TextBlocks returned by the Label method are not
        // Label controls and are unaffected.
        label.Setters[0]=new Setter(Control.ForegroundProperty,new DynamicResourceExtension("ThemeMuted"));window.Resources[typeof(Label)]=label;
        var list=new Style(typeof(ListBox));
        list.Setters.Add(new Setter(Control.BackgroundProperty,Background));
        list.Setters.Add(new Setter(Control.ForegroundProperty,Foreground));
        list.Setters.Add(new Setter(Control.BorderBrushProperty,Brush(55,116,153)));
        list.Setters[0]=new Setter(Control.BackgroundProperty,new DynamicResourceExtension("ThemeBackground"));list.Setters[1]=new Setter(Control.ForegroundProperty,new DynamicResourceExtension("ThemeForeground"));window.Resources[typeof(ListBox)]=list;
        var tab=new Style(typeof(TabItem));
        tab.Setters.Add(new Setter(Control.BackgroundProperty,Panel));
        tab.Setters.Add(new Setter(Control.ForegroundProperty,Foreground));
        tab.Setters.Add(new Setter(Control.BorderBrushProperty,Brush(55,116,153)));
        tab.Setters[0]=new Setter(Control.BackgroundProperty,new DynamicResourceExtension("ThemePanel"));tab.Setters[1]=new Setter(Control.ForegroundProperty,new DynamicResourceExtension("ThemeForeground"));window.Resources[typeof(TabItem)]=tab;
    }
    /// <summary>
    /// Shows a modal, themed message dialog centred on owner and returns which button closed it.
    /// </summary>
    internal static MessageBoxResult ShowMessage(Window owner,string message,string title="DalleRio",MessageBoxButton buttons=MessageBoxButton.OK,MessageBoxImage icon=MessageBoxImage.None)
    {
        // NoResize is set before Apply, and Apply keeps it, so the dialog's edges cannot be
        // dragged to resize it.
        var result=MessageBoxResult.Cancel;Window dialog=new(){Width=490,Height=240,MinWidth=380,MinHeight=190,Owner=owner,WindowStartupLocation=WindowStartupLocation.CenterOwner,ShowInTaskbar=false,ResizeMode=ResizeMode.NoResize};
        var panel=Apply(dialog,title);
        var text=new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,FontSize=13,Margin=new(4,10,4,18)};text.SetResourceReference(TextBlock.ForegroundProperty,"ThemeForeground");panel.Children.Add(text);
        // Each button records its result and closes the dialog; Yes and OK get the accent
        // background. Buttons appear left to right in the order they are added, so YesNoCancel
        // shows No, Yes, Cancel.
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};void Add(string label,MessageBoxResult value){var b=Button(label,value is MessageBoxResult.Yes or MessageBoxResult.OK);b.MinWidth=88;b.Click+=(_,_)=>{result=value;dialog.Close();};actions.Children.Add(b);}
        result=MessageBoxResult.Cancel;
        if(buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel){Add("No",MessageBoxResult.No);Add("Yes",MessageBoxResult.Yes);if(buttons==MessageBoxButton.YesNoCancel)Add("Cancel",MessageBoxResult.Cancel);}
        else if(buttons==MessageBoxButton.OKCancel){Add("Cancel",MessageBoxResult.Cancel);Add("OK",MessageBoxResult.OK);}else Add("OK",MessageBoxResult.OK);
        // Every button set waits in ShowDialog. The OK case always returns OK; the others return the
        // clicked result, and closing through the title bar close button leaves it at Cancel.
        panel.Children.Add(actions);dialog.ShowDialog();return buttons==MessageBoxButton.OK?MessageBoxResult.OK:result;
    }
    /// <summary>
    /// Returns the empty StackPanel inside the scroll area, which is where callers add their
    /// content. Apply replaces window.Content, so anything placed there earlier is lost; call Apply
    /// first and then fill the returned panel.
    /// </summary>
    internal static StackPanel Apply(Window window,string title)
    {
        window.Title=title;window.Background=Background;window.Foreground=Foreground;
        window.SetResourceReference(Control.BackgroundProperty,"ThemeBackground");window.SetResourceReference(Control.ForegroundProperty,"ThemeForeground");
        // With WindowStyle None, the header built below is the only title bar, so it provides
        // dragging, maximizing and closing. ResizeMode is set to CanResize here, unless the caller
        // set NoResize before.
        window.WindowStyle=WindowStyle.None;if(window.ResizeMode!=ResizeMode.NoResize)window.ResizeMode=ResizeMode.CanResize;
        StudioWindowChrome.Configure(window);
        // Two implicit ScrollBar styles are installed: this one on the window, and another on the
        // main scroll viewer built below.
        window.Resources[typeof(ScrollBar)]=ScrollBarStyle();
        InstallDialogStyles(window);
        var root=new DockPanel{LastChildFill=true};
        // Both the header's fixed background here and the heading's Cyan foreground on the next
        // line are replaced by resource references, to ThemePanel and ThemeForeground.
        var header=new Grid{Height=43,Background=Brush(15,43,68)};header.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty,"ThemePanel");header.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});header.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        var heading=new TextBlock{Text="◉  "+title,Foreground=Cyan,FontSize=13,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center,Margin=new(15,0,0,0)};heading.SetResourceReference(TextBlock.ForegroundProperty,"ThemeForeground");header.Children.Add(heading);
        // A double click toggles between maximized and normal, and a single press drags the
        // window. DragMove requires the left button to be down, which holds because this handler
        // runs on the press. The close button marks its own press as handled, so pressing it does
        // not start a drag.
        header.MouseLeftButtonDown+=(_,e)=>{if(e.ClickCount==2)window.WindowState=window.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;else window.DragMove();};
        // The close button sits in the Auto-width second column, which leaves the rest of the
        // header's width to the heading's star column.
        var close=Button("✕");close.Width=38;close.Height=30;close.Click+=(_,_)=>window.Close();close.SetResourceReference(Control.BackgroundProperty,"ThemeButton");close.SetResourceReference(Control.ForegroundProperty,"ThemeForeground");close.SetResourceReference(Control.BorderBrushProperty,"ThemeAccent");Grid.SetColumn(close,1);header.Children.Add(close);DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
        var panel=new StackPanel{Margin=new(17,14,17,14)};panel.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty,"ThemeBackground");
        // The DockPanel's last child fills the space below the header, and the vertical scroll bar
        // appears only when the content is taller than that space.
        var scroll=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};scroll.Resources.Add(typeof(ScrollBar),ScrollBarStyle());root.Children.Add(scroll);window.Content=root;return panel;
    }
}
