/*
 * Turns a sequence of role user models into text runs for display, colouring each by its pending
 * operation. Only the first 20 users are shown, each as name followed by mail in parentheses, and
 * " and more" is appended when there are over 20.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using TalroRio.ViewModel;

namespace TalroRio.Converters
{
    internal class RoleMemberListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var inlines = new ObservableCollection<Inline>();
            // Null or non-matching input yields an empty collection.
            var models = (value as System.Collections.Generic.IEnumerable<ADSyncRoleUserModel>)?.ToArray();
            if (models != null)
            {
                var displayModels = models.Take(20).ToArray();
                for (var i = 0; i < displayModels.Length; i++)
                {
                    var item = displayModels[i];
                    // A comma follows every shown item but the last; with 3 items, indices 0 and 1
                    // get ", ".
                    var text = item.Name + " (" + item.Mail + ")" + (i + 1 < displayModels.Length ? ", " : "");
                    // Plain for None, green for Add, red for Remove; any other operation value
                    // adds no run.
                    if (item.Operation == ADSyncRoleUserModel.OperationEnum.None)
                        inlines.Add(new Run(text));
                    else if (item.Operation == ADSyncRoleUserModel.OperationEnum.Add)
                        inlines.Add(new Run(text) { Foreground = Brushes.Green });
                    else if (item.Operation == ADSyncRoleUserModel.OperationEnum.Remove)
                        inlines.Add(new Run(text) { Foreground = Brushes.Red });
                }
                if (models.Count() > 20)
                    inlines.Add(new Run(" and more"));
            }
            return inlines;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
