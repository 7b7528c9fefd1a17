using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalroRio.Models;

namespace TalroRio.Behaviours
{
    /// <summary>
    /// Контрол, выводящий текст, подсказывающий пользователю, что нужно вводить в текстбокс
    /// </summary>
    public static class TextBoxWatermark
    {
        /// <summary>
        /// События "изменение текста" и "изменение Enabled"
        /// происходит в разных временных промежутках. Сначала событие "изменение Enabled",
        /// потом событие "изменение текста". Если нужно обработать событие "изменение Enabled" и
        /// пойти дальше только в случае, если у TextBox атрибут Text не содержит сообщения
        /// подсказки(_inFocus == false), то нужно  использовать этот параметр-флаг.
        /// </summary>
        private static bool _inFocus = false;

        /// <summary>
        /// Идентификатор текста представления
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text", typeof (string), typeof (TextBoxWatermark),
                new UIPropertyMetadata(string.Empty, OnTextChanged));

        /// <summary>
        /// Идентификатор состояния активности представления
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof (bool), typeof (TextBoxWatermark),
                new UIPropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// Идентификатор состояния отображения флага
        /// </summary>
        public static readonly DependencyProperty IsShownProperty =
            DependencyProperty.RegisterAttached("IsShown", typeof(bool), typeof(TextBoxWatermark));

        /// <summary>
        /// The hint text to show in an empty box. Setting it also overwrites TextBox.Text through
        /// OnTextChanged.
        /// </summary>
        public static string GetText(DependencyObject obj)
        {
            return (string) obj.GetValue(TextProperty);
        }

        public static void SetText(DependencyObject obj, string value)
        {
            obj.SetValue(TextProperty, value);
        }

        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool) obj.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        public static bool GetIsShown(DependencyObject obj)
        {
            return (bool) obj.GetValue(IsShownProperty);
        }

        public static void SetIsShown(DependencyObject obj, bool value)
        {
            obj.SetValue(IsShownProperty, value);
        }

        /// <summary>
        /// Задает свойство Text для представления
        /// </summary>
        /// <param name="sender">Объект, обновляющий свойство</param>
        /// <param name="e">Аргументы события</param>
        private static void OnTextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var uie = sender as TextBox;
            if (uie != null)
            {
                // This replaces whatever the box holds with the hint, including text the user
                // typed.
                uie.Text = (string) e.NewValue;
            }
        }

        /// <summary>
        /// Изменяет состояние активноссти представления:
        /// если IsEnabled == true - подписываемся на событие изменения фокуса представления,
        ///                          показываем флаг-подсказку,
        ///                          выделяем текст, по которому "кликнули"
        /// если IsEnabled == false - отписываемся от события
        /// </summary>
        /// <param name="sender">Объект, активность которого меняем</param>
        /// <param name="e">Аргуенты события</param>
        private static void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var uie = sender as TextBox;
            if (uie == null)
                return;

            var value = (bool) e.NewValue;
            if (value)
            {
                // Handlers are added on every change to true, so they are attached once per
                // enable.
                uie.GotFocus += OnInputTextBoxGotFocus;
                uie.LostFocus += OnInputTextBoxLostFocus;

                // SelectAll() на GotFocus не срабатывает, когда мы кликаем на TextBox, 
                // т.к. сначала срабатывает TextBox.GotFocus, 
                // а затем PreviewMouseLeftButtonDown в котором снимается выделение.
                // А если фокус уже есть на TextBox, SelectAll() должен срабатывать на GotFocus,
                // т.к. на PreviewMouseLeftButtonDown снимать выделение не должно!
                uie.GotMouseCapture += GotMouseCapture;
                // Loaded runs the lost-focus logic, so an empty box shows the hint as soon as it
                // is loaded, before it has ever been focused.
                uie.Loaded += Loaded;
            }
            else
            {
                // Only the focus handlers are detached here.
                uie.GotFocus -= OnInputTextBoxGotFocus;
                uie.LostFocus -= OnInputTextBoxLostFocus;
            }
        }

        private static void Loaded(object sender, RoutedEventArgs e)
        {
            OnInputTextBoxLostFocus(sender, e);
        }

        private static void GotMouseCapture(object sender, MouseEventArgs e)
        {
            var uie = e.OriginalSource as TextBox;
            // Text is selected only on the first mouse capture since focus was last lost. Later
            // clicks while the box is focused keep the caret where the user clicked.
            if (uie != null && !_inFocus)
                uie.SelectAll();
            // _inFocus is static, so all watermarked boxes share it. LostFocus resets it.
            _inFocus = true;
        }

        /// <summary>
        /// Обновляет текст согласно текущей фокусировке на представлении
        /// </summary>
        /// <param name="tb">Представление, в котором нужно обновить текст</param>
        private static void UpdateWatermark(TextBox tb)
        {
            if (tb == null)
                return;

            // если в текстбоксе ничего нет или там сообщение-подсказка - отображаем сообщение-подсказку
            if (string.IsNullOrEmpty(tb.Text) || tb.Text == GetText(tb))
            {
                tb.Text = GetText(tb);
                SetIsShown(tb, true);
            }
            else // иначе отображаем введенный пользователем текст
                SetIsShown(tb, false);
        }

        /// <summary>
        /// Обрабатывает событие утраты фокуса пользовательского ввода
        /// </summary>
        /// <param name="sender">Объект, в котором меняется фокус</param>
        /// <param name="e">Аргументы события</param>
        private static void OnInputTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // If OriginalSource is not a TextBox, UpdateWatermark returns at once, but _inFocus is
            // still reset.
            var tb = e.OriginalSource as TextBox;
            UpdateWatermark(tb);
            _inFocus = false;
        }

        /// <summary>
        /// Обрабатывает изменение фокуса представления
        /// </summary>
        /// <param name="sender">Объект, в котором присходит изменение</param>
        /// <param name="e">Аргументы события</param>
        private static void OnInputTextBoxGotFocus(object sender, RoutedEventArgs e)
        {
            var tb = e.OriginalSource as TextBox;
            if (tb == null)
                return;

            // очищаем представление от сообщения-подсказки, если таковое содержится в атрибуте Text
            if (tb.Text == GetText(tb))
                tb.Text = string.Empty;

            // вывод флага-подсказки выключен
            SetIsShown((DependencyObject) e.Source, false);
        }
    }
}
