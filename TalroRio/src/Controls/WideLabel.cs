/*
 * TextBlock whose tooltip is reset to its current text each time its rendered size changes.
 */
using System.Windows.Controls;

namespace TalroRio.Controls
{
    internal class WideLabel : TextBlock
    {
        public WideLabel()
        {
            SizeChanged += WideLabel_SizeChanged;
        }

        private void WideLabel_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            ToolTip = Text;
        }
    }
}
