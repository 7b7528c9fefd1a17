using System.Windows;
using System.Windows.Controls;

namespace TalroRio.Behaviours
{
    /// <summary>
    /// PasswordBox.Password is not a dependency property; this attached property copies each
    /// change of the box to a bound string.
    /// </summary>
    public static class PasswordBoxHelper
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached(
            "Password", typeof(string), typeof(PasswordBoxHelper),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

        static PasswordBoxHelper()
        {
            // Every box's typing is copied to the bound string, for boxes that have this binding.
            EventManager.RegisterClassHandler(typeof(PasswordBox), PasswordBox.PasswordChangedEvent,
                new RoutedEventHandler((s, a) =>
                {
                    var box = (PasswordBox)s;
                    if (System.Windows.Data.BindingOperations.IsDataBound(box, PasswordProperty) && GetPassword(box) != box.Password)
                        SetPassword(box, box.Password);
                }));
        }

        public static string GetPassword(DependencyObject d) => (string)d.GetValue(PasswordProperty);

        public static void SetPassword(DependencyObject d, string value) => d.SetValue(PasswordProperty, value);

        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is PasswordBox box)) return;
            var value = (string)e.NewValue ?? "";
            if (box.Password != value) box.Password = value;
        }
    }
}
