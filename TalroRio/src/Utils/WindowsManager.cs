/*
 * Extension that shows a window only if no other open window has the same type and an equal
 * DataContext; otherwise the new window closes and that one gets focus.
 */
using System;
using System.Linq;
using System.Windows;

namespace TalroRio.Utils
{
    static class WindowsManager
    {
        public static void ShowIfNowExists(this Window wnd)
        {
            foreach (var awnd in Application.Current.Windows.OfType<Window>())
                if (awnd.GetType() == wnd.GetType() && Equals(awnd.DataContext, wnd.DataContext) && !wnd.Equals(awnd))
                {
                    wnd.Close();
                    awnd.Focus();
                    return;
                }
            wnd.Show();
        }
    }
}
