/*
 * Edits a nullable bool through three linked parts: a check box showing whether Value has any
 * value, a slider standing for false or true as 0 or 1, and a text box showing the slider as True
 * or False. Bindings are built on load and again when DefValue changes, and their converters turn
 * a null Value into DefValue. The slider follows Value one way. Its moves reach Value only through
 * timer_Tick, which runs at a slide's start, every second during it and at its end, and on each
 * change when text commits or IsReflectRealTime is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// CheckTextboxSliderForBool.xaml の相互作用ロジック
    /// </summary>
    public partial class CheckTextboxSliderForBool : UserControl
    {
        public bool? Value
        {
            get { return (bool?)this.GetValue(ValueProperty); }
            set { this.SetValue(ValueProperty, value); }
        }
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
            "Value", typeof(bool?), typeof(CheckTextboxSliderForBool),
                new FrameworkPropertyMetadata((bool?)null, new PropertyChangedCallback(onValueChanged)) { BindsTwoWayByDefault = true });

        public bool DefValue
        {
            get { return (bool)this.GetValue(DefValueProperty); }
            set { this.SetValue(DefValueProperty, value); }
        }
        public static readonly DependencyProperty DefValueProperty =
            DependencyProperty.Register(
            "DefValue", typeof(bool?), typeof(CheckTextboxSliderForBool),
                new FrameworkPropertyMetadata(false, new PropertyChangedCallback(onDefValueChanged)) { BindsTwoWayByDefault = true });

        /// <summary>
        /// When true, every slider change during a slide is written to Value at once, instead of
        /// only at timer ticks and at the end of the slide.
        /// </summary>
        public bool IsReflectRealTime
        {
            get { return (bool)this.GetValue(IsReflectRealTimeProperty); }
            set { this.SetValue(IsReflectRealTimeProperty, value); }
        }
        public static readonly DependencyProperty IsReflectRealTimeProperty =
            DependencyProperty.Register(
            "IsReflectRealTime", typeof(bool), typeof(CheckTextboxSliderForBool),
                new UIPropertyMetadata(false));




        /// <summary>
        /// Raised at the start of each slide, whether the thumb, a repeat button or an arrow key
        /// began it; SlideCompleted is raised at its end.
        /// </summary>
        public event RoutedEventHandler SlideStarted
        {
            add { AddHandler(SlideStartedEvent, value); }
            remove { RemoveHandler(SlideStartedEvent, value); }
        }
        public event RoutedEventHandler SlideCompleted
        {
            add { AddHandler(SlideCompletedEvent, value); }
            remove { RemoveHandler(SlideCompletedEvent, value); }
        }

        public static readonly RoutedEvent SlideStartedEvent =
            EventManager.RegisterRoutedEvent(
                "SlideStarted", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(CheckTextboxSliderForBool));
        public static readonly RoutedEvent SlideCompletedEvent =
            EventManager.RegisterRoutedEvent(
                "SlideCompleted", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(CheckTextboxSliderForBool));


        /// <summary>
        /// The converters read DefValue each time they run. After the new value is copied into
        /// them, the text box and slider bindings are built again so that they convert the current
        /// Value with the new default.
        /// </summary>
        static void onDefValueChanged(DependencyObject value, DependencyPropertyChangedEventArgs e)
        {
            var itemSource = value as CheckTextboxSliderForBool;
            if (itemSource != null)
            {
                itemSource.NullableBoolToBoolConv.DefValue = (bool)e.NewValue;
                itemSource.NullableBoolToStringConv.DefValue = (bool)e.NewValue;
                itemSource.NullableBoolToDoubleConv.DefValue = (bool)e.NewValue;
                Binding binding = new Binding()
                {
                    Path = new PropertyPath("Value"),
                    ElementName = "slider",
                    Converter = itemSource.NullableBoolToStringConv

                };
                itemSource.DetTextbox.SetBinding(TextBox.TextProperty, binding);

                Binding binding2 = new Binding()
                {
                    Path = new PropertyPath("Value"),
                    ElementName = "this",
                    Converter = itemSource.NullableBoolToDoubleConv,
                    Mode = BindingMode.OneWay
                };
                itemSource.slider.SetBinding(Slider.ValueProperty, binding2);
            }
        }

        static void onValueChanged(DependencyObject value, DependencyPropertyChangedEventArgs e)
        {
            CheckTextboxSliderForBool itemSource = value as CheckTextboxSliderForBool;
            if (itemSource != null)
            {
                double? v = e.NewValue as double?;
                if (v != null)
                {
                    if (v < itemSource.slider.Minimum)
                    {
                        v = itemSource.slider.Minimum;
                        itemSource.SetValue(e.Property, v);
                        return;
                    }
                    if (v > itemSource.slider.Maximum)
                    {
                        v = itemSource.slider.Maximum;
                        itemSource.SetValue(e.Property, v);
                    }
                }
            }
        }

        /// <summary>
        /// Drives the check box. Convert ticks it for any non-null Value and clears it for null.
        /// ConvertBack turns unticking into null and ticking into DefValue, so with DefValue true,
        /// ticking an empty control sets Value to true.
        /// </summary>
        private class NullableBoolToBoolConverter : IValueConverter
        {
            public bool DefValue;
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var v = (bool?)value;
                if (v != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var b = value as bool?;
                bool v = b ?? false;
                if (!v)
                {
                    return null;
                }
                else
                {
                    return DefValue;
                }
            }
        }

        /// <summary>
        /// Links the slider's number to the text box. Convert shows values below 0.5 as False and
        /// the rest as True, so 0.7 shows True. ConvertBack parses the typed text with
        /// Boolean.TryParse, which ignores case, and gives 1.0 or 0.0. Text it cannot parse gives
        /// UnsetValue, so the slider keeps its value.
        /// </summary>
        private class NullableDoubleToStringConverter : IValueConverter
        {
            public bool DefValue;
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null)
                {
                    return DefValue ? 1 : 0;
                }
                else
                {
                    var v = (double)value;
                    var v2 = v < 0.5 ? false : true;
                    return v2.ToString();
                }
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var v = (string)value;
                if (Boolean.TryParse(v, out var v2))
                {
                    return v2 ? 1.0 : 0.0;
                }
                else
                {
                    return DependencyProperty.UnsetValue;
                }
            }
        }

        /// <summary>
        /// Maps Value onto the slider: null takes DefValue, then true gives 1.0 and false gives
        /// 0.0. Both bindings that use this converter are OneWay, so they never call ConvertBack.
        /// </summary>
        private class NullableBoolToDoubleConverter : IValueConverter
        {
            public bool DefValue;
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var v = (bool?)value;
                bool v2 = v ?? DefValue;
                return v2 ? 1.0 : 0.0;
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return (double)value == 0 ? false : true;
            }
        }
        /// <summary>
        /// Each control keeps its own converter instances, so each one carries its own DefValue.
        /// </summary>
        NullableBoolToBoolConverter NullableBoolToBoolConv = new NullableBoolToBoolConverter();
        NullableDoubleToStringConverter NullableBoolToStringConv = new NullableDoubleToStringConverter();
        NullableBoolToDoubleConverter NullableBoolToDoubleConv = new NullableBoolToDoubleConverter();

        /// <summary>
        /// Raises Tick on the UI thread, so timer_Tick can read the slider and set Value directly.
        /// It runs only between the start and the end of a slide.
        /// </summary>
        DispatcherTimer timer = new DispatcherTimer();
        public CheckTextboxSliderForBool()
        {
            InitializeComponent();
        }

        private void this_Loaded(object sender, RoutedEventArgs e)
        {
            Binding binding = new Binding()
            {
                Path = new PropertyPath("Value"),
                ElementName = "this",
                Converter = NullableBoolToBoolConv
            };
            checkbox.SetBinding(ToggleButton.IsCheckedProperty, binding);

            Binding binding2 = new Binding()
            {
                Path = new PropertyPath("Value"),
                ElementName = "slider",
                Converter = NullableBoolToStringConv
            };
            DetTextbox.SetBinding(TextBox.TextProperty, binding2);

            Binding binding3 = new Binding()
            {
                Path = new PropertyPath("Value"),
                ElementName = "this",
                Converter = NullableBoolToDoubleConv,
                Mode = BindingMode.OneWay
            };
            slider.SetBinding(Slider.ValueProperty, binding3);
            // Removing the handler before adding it keeps a single subscription when Loaded is
            // raised more than once, for example when the control is put back into a visual tree.
            timer.Tick -= timer_Tick;
            timer.Tick += timer_Tick;
        }




        private void DetTextbox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the typed text by moving focus to the slider. The text box's binding
            // updates on focus loss, so this pushes the text to the slider and raises
            // DetTextbox_LostFocus.
            if (e.Key == Key.Return)
            {
                slider.Focus();
            }
        }

        /// <summary>
        /// Writes the slider's position to Value as a bool: 0 gives false and anything else gives
        /// true. It writes only when the two differ, but a null Value equals neither, so the first
        /// tick of a slide gives an empty Value a bool even if the slider has not moved.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            var value = (bool?)GetValue(ValueProperty);
            if (value == (slider.Value == 0 ? false : true)) return;
            SetValue(ValueProperty, slider.Value == 0 ? false : true);
        }

        private void slider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            // The start event goes out first, then the flag is set and the one-second timer
            // starts, then an immediate tick makes Value match the slider at once.
            RaiseEvent(new RoutedEventArgs(SlideStartedEvent));
            valueChanging = true;
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Start();
            timer_Tick(null, null);
        }

        private void slider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // The timer stops first so no later tick fires. The final tick writes the last
            // position before the flag drops and SlideCompleted goes out.
            timer.Stop();
            timer_Tick(null, null);
            valueChanging = false;
            RaiseEvent(new RoutedEventArgs(SlideCompletedEvent));
        }

        private void RepeatButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            valueChanging = false;
            slider_DragCompleted(null, null);
        }

        private void RepeatButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A repeat-button press counts as a slide that lasts from mouse down to mouse up.
            slider_DragStarted(null, null);
            valueChanging = true;
        }

        private void slider_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                // Holding a key sends KeyDown again and again. A running timer shows that a slide
                // is already going, so SlideStarted is raised only once.
                if (!timer.IsEnabled)
                {
                    slider_DragStarted(null, null);
                }
            }
        }

        private void slider_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                // Releasing the arrow key ends the slide that slider_PreviewKeyDown began.
                slider_DragCompleted(null, null);
            }
        }

        /// <summary>
        /// Set when the text box commits. The slider change that the typed text makes must be
        /// written to Value; the flag is cleared once the focus change is done, so an unchanged
        /// text does not let a later outside change be written back.
        /// </summary>
        bool detTextUpdateFlag = false;
        private void DetTextbox_LostFocus(object sender, RoutedEventArgs e)
        {
            detTextUpdateFlag = true;
            Dispatcher.BeginInvoke(new Action(() => detTextUpdateFlag = false));
        }

        bool valueChanging = false;
        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // && binds tighter than ||. A committed text edit always passes, while a slide passes
            // only when IsReflectRealTime is set. With it unset, a drag reaches Value only through
            // the timer and drag completion.
            if (detTextUpdateFlag || valueChanging && IsReflectRealTime)
            {
                timer_Tick(null, null);
                Binding binding3 = new Binding()
                {
                    Path = new PropertyPath("Value"),
                    ElementName = "this",
                    Converter = NullableBoolToDoubleConv,
                    Mode = BindingMode.OneWay
                };
                // The OneWay binding from Value is set again after the write, so the slider keeps
                // following Value.
                slider.SetBinding(Slider.ValueProperty, binding3);
                // Clearing the flag here as well as in the queued action means that only the first
                // slider change after a commit is written through this path.
                detTextUpdateFlag = false;
            }
        }






    }
}
