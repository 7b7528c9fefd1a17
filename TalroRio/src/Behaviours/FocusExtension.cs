using System.Windows;

namespace TalroRio.Behaviours
{
    /// <summary>
    /// Поведение, обеспечивающее получение фокусного ввода для выбранного контрола
    /// </summary>
    public static class FocusExtension
    {
        /// <summary>
        /// Идентификатор поведения
        /// </summary>
        public static readonly DependencyProperty IsFocusedProperty =
            DependencyProperty.RegisterAttached("IsFocused", typeof(bool), typeof(FocusExtension),
                new UIPropertyMetadata(false, OnIsFocusedPropertyChanged));

        /// <summary>
        /// XAML needs this getter to read the attached property. The value is false unless set.
        /// </summary>
        public static bool GetIsFocused(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsFocusedProperty);
        }

        /// <summary>
        /// Выполняет установку свойства фокусного ввода
        /// </summary>
        /// <param name="obj">Целевой объект</param>
        /// <param name="value">Переданное значение</param>
        public static void SetIsFocused(DependencyObject obj, bool value)
        {
            obj.SetValue(IsFocusedProperty, value);
        }

        /// <summary>
        /// Задает необходимость фокусировки контрола
        /// </summary>
        /// <param name="d">Элемент, для которого выполняется обновление</param>
        /// <param name="e">Аргументы события</param>
        private static void OnIsFocusedPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // The target must be a UIElement. Any other DependencyObject makes this cast throw.
            var uie = (UIElement) d;
            // Only a change to true moves focus, and false does nothing. The callback runs only
            // when the value changes, so a binding that stays true will not refocus until it is
            // reset to false first.
            if ((bool) e.NewValue)
            {
                uie.Focus();
            }
        }
    }
}
