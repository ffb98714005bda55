/*
 * Declares two attached bool properties, IsVisibleSpiner and IsSuccess, that any element can
 * carry. Each defaults to false and has the usual static Get and Set accessors used from XAML. No
 * change callbacks are registered, so nothing in this class reacts when either value changes;
 * setting one only stores it on the element.
 */
using System.Windows;

namespace SQLServer2MongoDb.CustomControls
{
    public class SpinerButtonProperties
    {
        public static readonly DependencyProperty IsVisibleSpinerProperty =
            DependencyProperty.RegisterAttached("IsVisibleSpiner", typeof(bool), typeof(SpinerButtonProperties), new UIPropertyMetadata(false));

        public static bool GetIsVisibleSpiner(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsVisibleSpinerProperty);
        }

        public static void SetIsVisibleSpiner(DependencyObject obj, bool value)
        {
            obj.SetValue(IsVisibleSpinerProperty, value);
        }

        public static readonly DependencyProperty IsSuccessProperty =
            DependencyProperty.RegisterAttached("IsSuccess", typeof(bool), typeof(SpinerButtonProperties), new UIPropertyMetadata(false));

        public static bool GetIsSuccess(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsSuccessProperty);
        }

        public static void SetIsSuccess(DependencyObject obj, bool value)
        {
            obj.SetValue(IsSuccessProperty, value);
        }

    }
}
