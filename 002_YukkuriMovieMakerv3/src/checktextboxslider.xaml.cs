/*
 * A composite control that pairs two sliders with formatted text boxes, an animation-mode button
 * and two check-box handlers, and decides when each slider's value is written out to the bound
 * Value or Value2. Each text box is bound two-way to its slider's Value, using TextFormat as the
 * string format, so committed text moves the slider and slider moves update the text. A slider's
 * value reaches its source only through its tick method, which updates the MultiBinding on that
 * slider. The tick runs at the start of a drag, repeat-button press or arrow-key press, every
 * second while it lasts, on each move when IsReflectRealTime is set, and once more at the end.
 * IsLockSlider holds back the writes while the timer runs, and the bubbling routed events
 * SlideStarted, SlideCompleted, ValueChanged and Value2Changed are raised around these writes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// CheckTextboxSlider.xaml の相互作用ロジック
    /// </summary>
    public partial class CheckTextboxSlider : UserControl
    {

        #region プロパティ

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(double), typeof(CheckTextboxSlider),
            new FrameworkPropertyMetadata(100.0));

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(double), typeof(CheckTextboxSlider),
            new FrameworkPropertyMetadata(0.0));

        /// <summary>
        /// Set when a text box loses focus, so that the next slider ValueChanged, the one the
        /// committed text causes, is written to Value or Value2 even outside a drag; each slider's
        /// ValueChanged handler clears it after writing.
        /// </summary>
        bool detTextUpdateFlag = false;
        /// <summary>
        /// True from the start to the end of a drag, repeat-button press or arrow-key press; both
        /// sliders share this one flag. Together with IsReflectRealTime it makes each slider move
        /// write through at once instead of waiting for the timer.
        /// </summary>
        bool valueChanging = false;

        /// <summary>
        /// Bound value for the first slider, two-way by default. No line here assigns it:
        /// timer_Tick writes it by updating the source of the MultiBinding on slider.Value. A null
        /// Value never compares equal to the slider's value, so null does not stop the next tick
        /// from writing.
        /// </summary>
        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double?), typeof(CheckTextboxSlider),
            new FrameworkPropertyMetadata((double?)null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Counterpart of Value for slider2, written by timer_Tick2 in the same way.
        /// </summary>
        public double? Value2
        {
            get { return (double?)GetValue(Value2Property); }
            set { SetValue(Value2Property, value); }
        }

        public static readonly DependencyProperty Value2Property = DependencyProperty.Register(
            "Value2", typeof(double?), typeof(CheckTextboxSlider),
            new FrameworkPropertyMetadata((double?)null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double? DefValue
        {
            get { return (double?)GetValue(DefValueProperty); }
            set { SetValue(DefValueProperty, value); }
        }

        public static readonly DependencyProperty DefValueProperty = DependencyProperty.Register(
            "DefValue", typeof(double?), typeof(CheckTextboxSlider),
             new FrameworkPropertyMetadata((double?)null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double TickFrequency
        {
            get { return (double)GetValue(TickFrequencyProperty); }
            set { SetValue(TickFrequencyProperty, value); }
        }

        public static readonly DependencyProperty TickFrequencyProperty = DependencyProperty.Register(
            "TickFrequency", typeof(double), typeof(CheckTextboxSlider),
            new FrameworkPropertyMetadata(1.0));

        /// <summary>
        /// String format for both text boxes; changing it rebinds both boxes through
        /// onTextFormatChanged, and this_Loaded binds them as well in case the format never changes
        /// from its default.
        /// </summary>
        public string TextFormat
        {
            get { return (string)GetValue(TextFormatProperty); }
            set { SetValue(TextFormatProperty, value); }
        }

        public static readonly DependencyProperty TextFormatProperty = DependencyProperty.Register(
            "TextFormat", typeof(string), typeof(CheckTextboxSlider),
            new FrameworkPropertyMetadata("",
                new PropertyChangedCallback(onTextFormatChanged)));

        /// <summary>
        /// When true, each slider move during a drag or key press writes through at once; when
        /// false, writes happen only at the start, on one-second timer ticks where the value
        /// differs, and at the end.
        /// </summary>
        public bool IsReflectRealTime
        {
            get { return (bool)GetValue(IsReflectRealTimeProperty); }
            set { SetValue(IsReflectRealTimeProperty, value); }
        }

        public static readonly DependencyProperty IsReflectRealTimeProperty = DependencyProperty.Register(
            "IsReflectRealTime", typeof(bool), typeof(CheckTextboxSlider),
            new FrameworkPropertyMetadata(false));


        /// <summary>
        /// When true, ticks are skipped while the slider's timer is running, so the value goes out
        /// only after the drag ends and the timer has stopped; this blocks the real-time path too.
        /// </summary>
        public bool IsLockSlider
        {
            get { return (bool)GetValue(IsLockSliderProperty); }
            set { SetValue(IsLockSliderProperty, value); }
        }

        public static readonly DependencyProperty IsLockSliderProperty = DependencyProperty.Register(
            "IsLockSlider", typeof(bool), typeof(CheckTextboxSlider),
            new FrameworkPropertyMetadata(false));


        //slider主導の値タイマー機能
        DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// timer drives slider and timer2 drives slider2; each runs at a one-second interval only
        /// between its slider's drag start and drag end, and its Tick handler is attached in
        /// this_Loaded.
        /// </summary>
        DispatcherTimer timer2 = new DispatcherTimer();

        /// <summary>
        /// Follows slider.Value on every change, even while IsLockSlider keeps Value unchanged, so
        /// it tracks where the first slider is right now; slider2 has no such mirror.
        /// </summary>
        public double UnlockedValue
        {
            get { return (double)GetValue(UnlockedValueProperty); }
            set { SetValue(UnlockedValueProperty, value); }
        }

        public static readonly DependencyProperty UnlockedValueProperty = DependencyProperty.Register(
            "UnlockedValue", typeof(double), typeof(CheckTextboxSlider),
            new PropertyMetadata(0.0));


        public AnimationMode Animation
        {
            get { return (AnimationMode)GetValue(AnimationProperty); }
            set { SetValue(AnimationProperty, value); }
        }

        public static readonly DependencyProperty AnimationProperty = DependencyProperty.Register(
            "Animation", typeof(AnimationMode), typeof(CheckTextboxSlider),
            new FrameworkPropertyMetadata(AnimationMode.None,
                (DependencyObject s, DependencyPropertyChangedEventArgs arg) =>
                {
                    // Shows a one-character label for the new mode on the button and puts the
                    // mode's ToStringEx text in the tooltip; "-" covers None and any mode not
                    // listed. Because the property binds two-way by default, a mode picked from
                    // the menu goes back to the bound source.
                    CheckTextboxSlider cts = (CheckTextboxSlider)s;
                    AnimationMode mode = (AnimationMode)arg.NewValue;

                    string content = "-";
                    switch (mode)
                    {
                        case AnimationMode.None: content = "-";break;
                        case AnimationMode.ランダム移動: content = "ラ"; break;
                        case AnimationMode.移動量指定: content = "移"; break;
                        case AnimationMode.加減速移動: content = "加"; break;
                        case AnimationMode.回転: content = "回"; break;
                        case AnimationMode.曲線移動: content = "曲"; break;
                        case AnimationMode.瞬間移動: content = "瞬"; break;
                        case AnimationMode.中間点無視: content = "中"; break;
                        case AnimationMode.直線移動: content = "直"; break;
                        case AnimationMode.反復移動: content = "復"; break;
                        case AnimationMode.補完移動: content = "補"; break;
                    }
                    cts.button.Content = content;
                    cts.button.ToolTip = "現在のアニメーションモード：" + mode.ToStringEx();
                }) { BindsTwoWayByDefault = true }
        );


        public bool? AllowAnimation
        {
            get { return (bool?)GetValue(AllowAnimationProperty); }
            set { SetValue(AllowAnimationProperty, value); }
        }

        public static readonly DependencyProperty AllowAnimationProperty = DependencyProperty.Register(
            "AllowAnimation", typeof(bool?), typeof(CheckTextboxSlider), new PropertyMetadata(null));

        #endregion プロパティ

        public CheckTextboxSlider()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds both text-box bindings, because a Binding's StringFormat cannot be changed once
        /// the binding is in use; SetBinding replaces the old binding. The null check covers a
        /// change that arrives before InitializeComponent has created the named elements.
        /// </summary>
        private static void onTextFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CheckTextboxSlider cts = d as CheckTextboxSlider;
            if (cts != null && cts.DetTextbox != null)
            {
                Binding b = new Binding("Value");
                b.ElementName = "slider";
                b.StringFormat = (string)e.NewValue;
                b.Mode = BindingMode.TwoWay;
                cts.DetTextbox.SetBinding(TextBox.TextProperty, b);

                Binding b2 = new Binding("Value");
                b2.ElementName = "slider2";
                b2.StringFormat = (string)e.NewValue;
                b2.Mode = BindingMode.TwoWay;
                cts.DetTextbox2.SetBinding(TextBox.TextProperty, b2);
            }
        }

        /// <summary>
        /// Binds both text boxes with the current TextFormat, since the change callback never fires
        /// if TextFormat keeps its default. The Tick handlers are removed before they are added
        /// because Loaded can fire more than once, such as when the control leaves and re-enters
        /// the visual tree; without the removal each load would add another handler, and each tick
        /// would write and raise events more than once.
        /// </summary>
        private void this_Loaded(object sender, RoutedEventArgs e)
        {
            Binding b = new Binding("Value");
            b.ElementName = "slider";
            b.StringFormat = TextFormat;
            b.Mode = BindingMode.TwoWay;
            DetTextbox.SetBinding(TextBox.TextProperty, b);

            Binding b2 = new Binding("Value");
            b2.ElementName = "slider2";
            b2.StringFormat = TextFormat;
            b2.Mode = BindingMode.TwoWay;
            DetTextbox2.SetBinding(TextBox.TextProperty, b2);

            timer.Tick -= timer_Tick;
            timer.Tick += timer_Tick;
            timer2.Tick -= timer_Tick2;
            timer2.Tick += timer_Tick2;
        }

        /// <summary>
        /// Enter moves focus to the slider so the text box loses focus. The Text binding uses the
        /// default LostFocus update trigger, so the typed text is committed to the slider at that
        /// moment, and DetTextbox_LostFocus lets that change reach Value.
        /// </summary>
        private void DetTextbox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                slider.Focus();
            }
        }

        /// <summary>
        /// Writes the first slider's value to its source and raises ValueChanged. It does nothing
        /// when Value already equals slider.Value, for example Value 3.0 with the slider at 3.0, so
        /// ticks during a still drag raise no events. It also does nothing while IsLockSlider is
        /// set and the timer runs; once slider_DragCompleted has stopped the timer, the same call
        /// goes through.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            double? value = (double?)GetValue(ValueProperty);
            double slidervalue = slider.Value;
            if (value == slidervalue && value != null) return;
            if (IsLockSlider && timer.IsEnabled) return;
            // Needs a MultiBinding on slider.Value, because GetMultiBindingExpression returns null
            // for any other kind of binding; UpdateSource sends the slider's value back through it
            // to the bound sources.
            BindingOperations.GetMultiBindingExpression(slider, Slider.ValueProperty).UpdateSource();
            RaiseEvent(new RoutedEventArgs(ValueChangedEvent));
        }

        /// <summary>
        /// Also called with null arguments from the repeat-button and arrow-key handlers. The
        /// immediate tick writes the value at once, unless IsLockSlider is set, since the timer is
        /// already running by then.
        /// </summary>
        private void slider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(SlideStartedEvent));
            valueChanging = true;
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Start();
            timer_Tick(null, null);
        }

        /// <summary>
        /// Stops the timer before the final tick so that IsLockSlider no longer blocks it, then
        /// clears valueChanging and raises SlideCompleted after that last write.
        /// </summary>
        private void slider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            timer.Stop();
            timer_Tick(null, null);
            valueChanging = false;
            RaiseEvent(new RoutedEventArgs(SlideCompletedEvent));

        }
        /// <summary>
        /// Ends a repeat-button press as if a drag had completed, giving the final write and
        /// SlideCompleted; the press itself is started as a drag by the handler below.
        /// </summary>
        private void RepeatButton_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            valueChanging = false;
            slider_DragCompleted(null, null);
        }

        /// <summary>
        /// Treats a repeat-button press as a drag start, so the timer, the first write and
        /// SlideStarted happen just as for a drag with the thumb.
        /// </summary>
        private void RepeatButton_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            slider_DragStarted(null, null);
            valueChanging = true;
        }

        /// <summary>
        /// Arrow keys step the slider the way a drag would. A held key repeats KeyDown, so the
        /// IsEnabled check stops SlideStarted from being raised again and the timer from being
        /// restarted while it already runs.
        /// </summary>
        private void slider_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right || e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
            {
                if (!timer.IsEnabled)
                {
                    slider_DragStarted(null, null);
                }
            }
        }

        /// <summary>
        /// Releasing an arrow key ends the drag. A release without a matching press still runs the
        /// final tick and raises SlideCompleted.
        /// </summary>
        private void slider_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right || e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
            {
                slider_DragCompleted(null, null);
            }
        }

        /// <summary>
        /// Every move updates UnlockedValue. The move is written through at once only when it comes
        /// from committed text-box input, or during a drag with IsReflectRealTime set; in other
        /// cases the timer or the drag end writes it. The flag is cleared after the write, so one
        /// text commit lets only one move through here.
        /// </summary>
        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SetValue(UnlockedValueProperty, slider.Value);
            if (detTextUpdateFlag || (valueChanging && IsReflectRealTime))
            {
                timer_Tick(null, null);
                detTextUpdateFlag = false;
            }
        }

        #region FaderPart2
        /// <summary>
        /// Same as timer_Tick, but for slider2, Value2 and timer2, and it raises Value2Changed;
        /// slider2 likewise needs a MultiBinding on its Value.
        /// </summary>
        private void timer_Tick2(object sender, EventArgs e)
        {
            double? value = (double?)GetValue(Value2Property);
            double slidervalue = slider2.Value;
            if (value == slidervalue && value != null) return;
            if (IsLockSlider && timer2.IsEnabled) return;
            BindingOperations.GetMultiBindingExpression(slider2, Slider.ValueProperty).UpdateSource();
            RaiseEvent(new RoutedEventArgs(Value2ChangedEvent));
        }

        /// <summary>
        /// Raises the same SlideStarted event as the first slider, so listeners receive it
        /// whichever slider moves, and it sets the shared valueChanging flag.
        /// </summary>
        private void slider2_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(SlideStartedEvent));
            valueChanging = true;
            timer2.Interval = TimeSpan.FromSeconds(1);
            timer2.Start();
            timer_Tick2(null, null);
        }

        /// <summary>
        /// Mirrors slider_DragCompleted: timer2 stops first, so the final tick is not blocked by
        /// IsLockSlider.
        /// </summary>
        private void slider2_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            timer2.Stop();
            timer_Tick2(null, null);
            valueChanging = false;
            RaiseEvent(new RoutedEventArgs(SlideCompletedEvent));

        }
        /// <summary>
        /// Ends a press on the second repeat button as a completed drag of slider2.
        /// </summary>
        private void RepeatButton2_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            valueChanging = false;
            slider2_DragCompleted(null, null);
        }

        /// <summary>
        /// Starts a press on the second repeat button as a drag of slider2.
        /// </summary>
        private void RepeatButton2_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            slider2_DragStarted(null, null);
            valueChanging = true;
        }

        /// <summary>
        /// Arrow keys on slider2 start a drag only while timer2 is idle, so held-key repeats are
        /// ignored.
        /// </summary>
        private void slider2_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right || e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
            {
                if (!timer2.IsEnabled)
                {
                    slider2_DragStarted(null, null);
                }
            }
        }

        /// <summary>
        /// Releasing an arrow key on slider2 runs its final tick and raises SlideCompleted.
        /// </summary>
        private void slider2_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right || e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
            {
                slider2_DragCompleted(null, null);
            }
        }

        /// <summary>
        /// Unlike slider_ValueChanged, this does not update UnlockedValue, and it shares
        /// detTextUpdateFlag and valueChanging with the first slider.
        /// </summary>
        private void slider2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (detTextUpdateFlag || (valueChanging && IsReflectRealTime))
            {
                timer_Tick2(null, null);
                detTextUpdateFlag = false;
            }
        }

        #endregion FaderPart2

        #region プロパティ本体

        /// <summary>
        /// Bubbling, so a parent element can handle it; raised at each drag, repeat-button or
        /// arrow-key start on either slider.
        /// </summary>
        public static readonly RoutedEvent SlideStartedEvent = EventManager.RegisterRoutedEvent
            ("SlideStarted", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CheckTextboxSlider));

        public event RoutedEventHandler SlideStarted
        {
            add { this.AddHandler(SlideStartedEvent, value); }
            remove { this.RemoveHandler(SlideStartedEvent, value); }
        }


        /// <summary>
        /// Raised at each drag, repeat-button or arrow-key end on either slider, after the final
        /// write.
        /// </summary>
        public static readonly RoutedEvent SlideCompletedEvent = EventManager.RegisterRoutedEvent
            ("SlideCompleted", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CheckTextboxSlider));

        public event RoutedEventHandler SlideCompleted
        {
            add { this.AddHandler(SlideCompletedEvent, value); }
            remove { this.RemoveHandler(SlideCompletedEvent, value); }
        }


        /// <summary>
        /// Raised after each write from the first slider, and also by the checkbox handlers without
        /// any write.
        /// </summary>
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent
            ("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CheckTextboxSlider));

        public event RoutedEventHandler ValueChanged
        {
            add { this.AddHandler(ValueChangedEvent, value); }
            remove { this.RemoveHandler(ValueChangedEvent, value); }
        }


        /// <summary>
        /// Raised after each write from slider2, and also by the checkbox2 handlers without any
        /// write.
        /// </summary>
        public static readonly RoutedEvent Value2ChangedEvent = EventManager.RegisterRoutedEvent
            ("Value2Changed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CheckTextboxSlider));

        public event RoutedEventHandler Value2Changed
        {
            add { this.AddHandler(Value2ChangedEvent, value); }
            remove { this.RemoveHandler(Value2ChangedEvent, value); }
        }

        #endregion プロパティ本体

        private void DetTextbox_LostFocus(object sender, RoutedEventArgs e)
        {
            // When focus leaves, the TextBox's two-way binding writes the typed text into the
            // slider, and this flag lets the resulting ValueChanged reach Value. The flag is
            // cleared once the focus change is done, so a text left unchanged does not let a later
            // outside change (another item, an undo) be written back to Value.
            this.detTextUpdateFlag = true;
            Dispatcher.BeginInvoke(new Action(() => detTextUpdateFlag = false));
        }

        /// <summary>
        /// Maps the clicked item's header text to a mode; the header must be a string, and a header
        /// that matches no case selects None. Setting Animation runs its change callback, which
        /// updates the button's label and tooltip.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            AnimationMode mode = AnimationMode.None;

            string modename = (string)((MenuItem)sender).Header;
            switch (modename)
            {
                case "なし": mode = AnimationMode.None; break;
                case "直線移動": mode = AnimationMode.直線移動; break;
                case "加減速移動": mode = AnimationMode.加減速移動; break;
                case "曲線移動": mode = AnimationMode.曲線移動; break;
                case "瞬間移動": mode = AnimationMode.瞬間移動; break;
                case "中間点無視": mode = AnimationMode.中間点無視; break;
                case "移動量指定": mode = AnimationMode.移動量指定; break;
                case "ランダム移動": mode = AnimationMode.ランダム移動; break;
                case "反復移動": mode = AnimationMode.反復移動; break;
                case "補完移動": mode = AnimationMode.補完移動; break;
                case "回転": mode = AnimationMode.回転; break;
            }

            this.Animation = mode;
        }

        /// <summary>
        /// Toggling the check box writes no value; it only raises ValueChanged, so listeners hear
        /// of it the same way they hear of a value change.
        /// </summary>
        private void checkbox_Checked(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(ValueChangedEvent));
        }

        private void checkbox_Unchecked(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(ValueChangedEvent));
        }


        /// <summary>
        /// Toggling the second check box writes no value; it only raises Value2Changed.
        /// </summary>
        private void checkbox2_Checked(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(Value2ChangedEvent));
        }

        private void checkbox2_Unchecked(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(Value2ChangedEvent));
        }

    }
}
