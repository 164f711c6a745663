// Stand-in for Xceed.Wpf.Toolkit.DoubleUpDown (Extended WPF Toolkit, not served by any registry):
// a numeric text field with the members that ConvertRechnungen and RechnungskorrekturWindow use.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Keeps a nullable Value in step with the text: text that parses in the current culture sets
    /// it, blank text clears it, Up and Down step it by Increment, and values below Minimum are
    /// raised to Minimum. A Value change rewrites the text only while the box lacks keyboard focus,
    /// and losing focus rewrites it from Value; every change raises ValueChanged.
    /// </summary>
    public class DoubleUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(DoubleUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(DoubleUpDown));

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum { get; set; } = double.MinValue;

        public double Increment { get; set; } = 1;

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            var control = (DoubleUpDown)d;
            return value is double v && v < control.Minimum ? control.Minimum : value;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (DoubleUpDown)d;
            var text = (e.NewValue as double?)?.ToString(CultureInfo.CurrentCulture) ?? "";
            if (control.Text != text && !control.IsKeyboardFocusWithin)
                control.Text = text;
            control.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (string.IsNullOrWhiteSpace(Text))
                Value = null;
            else if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed))
                Value = parsed;
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            Text = Value?.ToString(CultureInfo.CurrentCulture) ?? "";
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key is Key.Up or Key.Down)
            {
                Value = (Value ?? 0) + (e.Key == Key.Up ? Increment : -Increment);
                Text = Value?.ToString(CultureInfo.CurrentCulture) ?? "";
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
