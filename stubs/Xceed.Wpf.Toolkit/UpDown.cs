// Stand-in for the Extended WPF Toolkit's IntegerUpDown, LongUpDown and DateTimePicker (Xceed.Wpf.Toolkit),
// which no NuGet source here serves: a text box that shows Value and takes typed text back into it
// (text that does not parse is dropped), with up/down buttons and the Up/Down keys stepping the
// value; the date picker also drops down a calendar that sets the day and keeps the time.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Calendar = System.Windows.Controls.Calendar;

namespace Xceed.Wpf.Toolkit
{
    [TemplatePart(Name = "PART_TextBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_Up", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Down", Type = typeof(ButtonBase))]
    public abstract class UpDownBase<T> : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(T), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((UpDownBase<T>)d).ShowValue()));

        private TextBox _textBox;

        public T Value
        {
            get => (T)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _textBox = GetTemplateChild("PART_TextBox") as TextBox;
            if (_textBox != null)
            {
                _textBox.LostKeyboardFocus += (s, e) => TakeText();
                _textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            }
            if (GetTemplateChild("PART_Up") is ButtonBase up)
            {
                up.Click += (s, e) => Spin(1);
            }
            if (GetTemplateChild("PART_Down") is ButtonBase down)
            {
                down.Click += (s, e) => Spin(-1);
            }
            ShowValue();
        }

        protected abstract string Format(T value);

        protected abstract bool TryParse(string text, out T value);

        protected abstract T Step(T value, int direction);

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Spin(e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                TakeText();
            }
        }

        private void Spin(int direction)
        {
            TakeText();
            Value = Step(Value, direction);
        }

        private void TakeText()
        {
            if (_textBox != null && _textBox.Text != Format(Value) && TryParse(_textBox.Text, out T value))
            {
                Value = value;
            }
            ShowValue();
        }

        private void ShowValue()
        {
            if (_textBox != null)
            {
                _textBox.Text = Format(Value);
            }
        }
    }

    public class IntegerUpDown : UpDownBase<int?>
    {
        static IntegerUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IntegerUpDown), new FrameworkPropertyMetadata(typeof(IntegerUpDown)));
        }

        protected override string Format(int? value) => value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;

        /// <summary>
        /// An empty box is no value.
        /// </summary>
        protected override bool TryParse(string text, out int? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }
            bool parsed = int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int number);
            value = number;
            return parsed;
        }

        /// <summary>
        /// Steps by 1 from the value (0 when there is none), stopping at the ends of int.
        /// </summary>
        protected override int? Step(int? value, int direction) => (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, (long)(value ?? 0) + direction));
    }

    public class LongUpDown : UpDownBase<long?>
    {
        static LongUpDown()
        {
            // Drawn with the IntegerUpDown style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LongUpDown), new FrameworkPropertyMetadata(typeof(IntegerUpDown)));
        }

        protected override string Format(long? value) => value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;

        /// <summary>
        /// An empty box is no value.
        /// </summary>
        protected override bool TryParse(string text, out long? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }
            bool parsed = long.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out long number);
            value = number;
            return parsed;
        }

        /// <summary>
        /// Steps by 1 from the value (0 when there is none), stopping at the ends of long.
        /// </summary>
        protected override long? Step(long? value, int direction) => (long)Math.Max(long.MinValue, Math.Min(long.MaxValue, (decimal)(value ?? 0) + direction));
    }

    [TemplatePart(Name = "PART_DropDown", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
    [TemplatePart(Name = "PART_Calendar", Type = typeof(Calendar))]
    public class DateTimePicker : UpDownBase<DateTime?>
    {
        private Popup _popup;
        private Calendar _calendar;

        static DateTimePicker()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DateTimePicker), new FrameworkPropertyMetadata(typeof(DateTimePicker)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _popup = GetTemplateChild("PART_Popup") as Popup;
            _calendar = GetTemplateChild("PART_Calendar") as Calendar;
            if (_popup == null || _calendar == null)
            {
                return;
            }
            if (GetTemplateChild("PART_DropDown") is ButtonBase dropDown)
            {
                dropDown.Click += (s, e) =>
                {
                    _calendar.SelectedDate = Value?.Date;
                    _calendar.DisplayDate = Value ?? DateTime.Today;
                    _popup.IsOpen = true;
                };
            }
            _calendar.SelectedDatesChanged += (s, e) =>
            {
                if (_popup.IsOpen && _calendar.SelectedDate is DateTime day)
                {
                    Value = day.Date + (Value?.TimeOfDay ?? TimeSpan.Zero);
                    _popup.IsOpen = false;
                }
            };
        }

        /// <summary>
        /// Date and time in the current culture's general format.
        /// </summary>
        protected override string Format(DateTime? value) => value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;

        protected override bool TryParse(string text, out DateTime? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }
            bool parsed = DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime date);
            value = date;
            return parsed;
        }

        /// <summary>
        /// Steps by a day from the value (today when there is none).
        /// </summary>
        protected override DateTime? Step(DateTime? value, int direction) => (value ?? DateTime.Today).AddDays(direction);
    }
}
