/*
 * Coordinates three lists on a sync view so that only one of them holds a selection at a time:
 * choosing an item in one clears the other two. Newly selected info items that implement
 * IVisibilityChangeNotified are activated in turn. On load it splits height between the catalog
 * and form rows in proportion to their item counts, clamped to 30–70%.
 */
using TalroRio.ViewModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System;

namespace TalroRio.View
{
    public partial class Sync : UserControl
    {
        public Sync()
        {
            InitializeComponent();            
        }

        private void OnCatalogSelected(object sender, RoutedEventArgs e)
        {
            // Returning on -1 ignores the deselection these handlers cause when they clear each
            // other.
            if (ctgLst.SelectedIndex == -1) return;
            frmLst.SelectedIndex = -1;
            infoLst.SelectedIndex = -1;
        }

        private void OnFormSelected(object sender, RoutedEventArgs e)
        {
            if (frmLst.SelectedIndex == -1) return;
            ctgLst.SelectedIndex = -1;
            infoLst.SelectedIndex = -1;
        }

        private async void OnInfoSelected(object sender, SelectionChangedEventArgs e)
        {
            if (e?.AddedItems != null)
            {
                // Activations are awaited one at a time, and the clearing below waits until they
                // all finish.
                foreach (var item in e.AddedItems.OfType<IVisibilityChangeNotified>()) await item.ActivateAsync();
            }

            if (infoLst.SelectedIndex == -1) return;
            ctgLst.SelectedIndex = -1;
            frmLst.SelectedIndex = -1;
        }

        private void OnGridLoaded(object sender, RoutedEventArgs e)
        {
            // No rebalancing when both lists are long, both are short, or the two rows together
            // are under 280 units tall.
            if (ctgLst.Items.Count > 10 && frmLst.Items.Count > 10) return;

            if (ctgLst.Items.Count <= 3 && frmLst.Items.Count <= 3) return;

            if (catalogRow.ActualHeight + formRow.ActualHeight < 280) return;

            // the fraction of catalog list height (including the caption height) in total height of two lists
            // 1 is the caption height
            double frac = (ctgLst.Items.Count + 1d) / (ctgLst.Items.Count + frmLst.Items.Count + 2);

            // Example: 5 catalogs and 15 forms give 6/22 ≈ 0.27, clamped to 0.3, so forms get 0.7
            // of the height.
            if (frac < 0.3) frac = 0.3;
            else if (frac > 0.7) frac = 0.7;

            catalogRow.Height = new GridLength(frac, GridUnitType.Star);
            formRow.Height = new GridLength(1 - frac, GridUnitType.Star);
            leftPanelGrid.UpdateLayout();
        }
    }
}
