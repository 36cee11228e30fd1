/*
 * Supplies the settings window's shared resources, all built in code rather than markup: two value
 * converters, a set of vector icons parsed from path data, and several control, data and
 * items-panel templates. Every member is an expression-bodied property, so each read creates a
 * fresh converter, geometry or template and nothing is shared between uses. The templates fit
 * together for item lists: a wrap panel lays items out, and a data template renders each one as
 * text or as a selectable button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using LorviDex.Avalonia.Converters;

namespace LorviDex.Avalonia.Views
{
    public partial class SettingsWindow
    {
        /// <summary>
        /// Expression-bodied, so every access creates a new converter instance instead of reusing
        /// one cached object.
        /// </summary>
        private static HexStringToBrushConverter HexStringToBrush => new HexStringToBrushConverter();

        private static PercentToWidthConverter PercentToWidth => new PercentToWidthConverter();

        /// <summary>
        /// Each read parses the path string again and returns a new geometry, so callers never
        /// share one instance.
        /// </summary>
        private static StreamGeometry MicrophoneIcon =>
            StreamGeometry.Parse("M12 1a3 3 0 0 0-3 3v8a3 3 0 0 0 6 0V4a3 3 0 0 0-3-3zM9 4a3 3 0 0 1 6 0v8a3 3 0 0 1-6 0V4zm-1 8a4 4 0 0 0 8 0h2a6 6 0 0 1-5 5.917V21h-2v-3.083A6 6 0 0 1 6 12h2z");

        private static StreamGeometry SettingsIcon =>
            StreamGeometry.Parse("M12 8a4 4 0 1 0 0 8 4 4 0 0 0 0-8zm-2 4a2 2 0 1 1 4 0 2 2 0 0 1-4 0zm-2.5-5.5a1.5 1.5 0 0 1 1.5-1.5h.5l.14-.5a1.5 1.5 0 0 1 2.86 0l.14.5h.5a1.5 1.5 0 0 1 1.5 1.5v.5l.5.14a1.5 1.5 0 0 1 0 2.86l-.5.14v.5a1.5 1.5 0 0 1-1.5 1.5h-.5l-.14.5a1.5 1.5 0 0 1-2.86 0l-.14-.5H9a1.5 1.5 0 0 1-1.5-1.5v-.5l-.5-.14a1.5 1.5 0 0 1 0-2.86l.5-.14v-.5z");

        private static StreamGeometry UserIcon =>
            StreamGeometry.Parse("M12 4a4 4 0 1 0 0 8 4 4 0 0 0 0-8zM6 8a6 6 0 1 1 12 0A6 6 0 0 1 6 8zm2 10a4 4 0 0 0-4 4h-2a6 6 0 0 1 6-6h8a6 6 0 0 1 6 6h-2a4 4 0 0 0-4-4H8z");

        private static StreamGeometry CloseIcon =>
            StreamGeometry.Parse("M6.293 6.293a1 1 0 0 1 1.414 0L12 10.586l4.293-4.293a1 1 0 1 1 1.414 1.414L13.414 12l4.293 4.293a1 1 0 0 1-1.414 1.414L12 13.414l-4.293 4.293a1 1 0 0 1-1.414-1.414L10.586 12 6.293 7.707a1 1 0 0 1 0-1.414z");

        private static StreamGeometry KeyboardIcon =>
            StreamGeometry.Parse("M4 5a2 2 0 0 0-2 2v10a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V7a2 2 0 0 0-2-2H4zm0 2h16v10H4V7zm2 2v2h2V9H6zm4 0v2h2V9h-2zm4 0v2h2V9h-2zm4 0v2h2V9h-2zM6 13v2h2v-2H6zm4 0v2h4v-2h-4zm6 0v2h2v-2h-2z");

        private static StreamGeometry RefreshIcon =>
            StreamGeometry.Parse("M4 12a8 8 0 0 1 14.93-4H15v-2h6v6h-2V8.07A10 10 0 0 0 2 12h2zm16 0a8 8 0 0 1-14.93 4H9v2H3v-6h2v3.93A10 10 0 0 0 22 12h-2z");

        private static StreamGeometry GlobeIcon =>
            StreamGeometry.Parse("M12 2C6.477 2 2 6.477 2 12s4.477 10 10 10 10-4.477 10-10S17.523 2 12 2zM4 12c0-.34.028-.674.074-1h3.445c-.03.33-.049.663-.049 1s.019.67.05 1H4.073A7.958 7.958 0 0 1 4 12zm5.5 0c0-.337.025-.67.074-1h4.852c.049.33.074.663.074 1s-.025.67-.074 1H9.574A9.546 9.546 0 0 1 9.5 12zm7.02-1h3.406c.046.326.074.66.074 1s-.028.674-.074 1H16.52c.03-.33.05-.663.05-1s-.02-.67-.05-1z");

        private static StreamGeometry SparkleIcon =>
            StreamGeometry.Parse("M12 3l2.5 5.5L20 11l-5.5 2.5L12 19l-2.5-5.5L4 11l5.5-2.5L12 3z");

        private static StreamGeometry ClockIcon =>
            StreamGeometry.Parse("M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zm0 2a8 8 0 1 1 0 16 8 8 0 0 1 0-16zm-1 3v6l5 3 1-1.7-4-2.3V7h-2z");

        /// <summary>
        /// Builds a Border whose background, corner radius and padding follow the templated control
        /// through TemplateBinding, with a ContentPresenter as its only child.
        /// </summary>
        private static IControlTemplate RoundedContentTemplate =>
            new FuncControlTemplate<TemplatedControl>((control, scope) =>
            {
                var border = new Border();
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                // Padding goes on the border, so the content is inset inside the rounded
                // background rather than outside it.
                border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

                var presenter = new ContentPresenter();
                // The content is read from ContentControl.ContentProperty, so the presenter only
                // has something to show when the template is applied to a ContentControl.
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                border.Child = presenter;

                return border;
            });

        private static IDataTemplate NamedItemTemplate =>
            new FuncDataTemplate<object>((item, scope) =>
            {
                var textBlock = new TextBlock();
                // The binding resolves "Name" on each item's data context, so items without a Name
                // property show no text.
                textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
                return textBlock;
            });

        /// <summary>
        /// Lays items out left to right and starts a new row when the available width runs out.
        /// </summary>
        private static ITemplate<Panel?> WrapItemsPanel =>
            new FuncTemplate<Panel?>(() => new WrapPanel
            {
                Orientation = Orientation.Horizontal
            });

        private static IDataTemplate ChoiceButtonTemplate =>
            new FuncDataTemplate<object>((item, scope) =>
            {
                var button = new Button
                {
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(12, 6, 12, 6),
                    CornerRadius = new CornerRadius(14)
                };
                button.Classes.Add("secondary");
                button.Bind(ContentControl.ContentProperty, new Binding("Label"));
                // The button's own data context is the item, so the command is found on the data
                // context of the nearest ItemsControl ancestor; that view model must expose
                // SelectItemCommand.
                button.Bind(Button.CommandProperty, new Binding("DataContext.SelectItemCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                // An empty binding passes the whole item as the command parameter, which tells the
                // command which choice was clicked.
                button.Bind(Button.CommandParameterProperty, new Binding());
                return button;
            });

        private static IDataTemplate PlainTextTemplate =>
            new FuncDataTemplate<object>((item, scope) =>
            {
                var textBlock = new TextBlock();
                // An empty binding shows the item itself, through its string conversion, which
                // suits lists of plain strings.
                textBlock.Bind(TextBlock.TextProperty, new Binding());
                return textBlock;
            });
    }
}
