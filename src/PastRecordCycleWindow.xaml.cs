/*
 * Collects an academic year and term for a past-record lookup, starting from the live cycle
 * returned by DatabaseService. The caller reads Accepted and SelectedCycle after the dialog
 * closes. Both are set only when Continue passes validation, so closing any other way leaves
 * Accepted false and SelectedCycle null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GaldeRio.Services;

namespace GaldeRio
{
    /// <summary>
    /// Step 1: academic year field + term selector.
    /// Pre-fills with the current live cycle.
    /// </summary>
    public partial class PastRecordCycleWindow : Window
    {
        public bool Accepted { get; private set; }
        public AcademicCycle SelectedCycle { get; private set; }

        public PastRecordCycleWindow()
        {
            InitializeComponent();
            BrandingService.ApplyWindowBranding(this);

            // Pre-fill with the current live cycle as a sensible default.
            var current = DatabaseService.GetAcademicCycle();
            txtAcademicYear.Text = current.Year;

            foreach (ComboBoxItem item in cmbTerm.Items)
            {
                // Matches the live term against each item's text ignoring case, and if none
                // matches, no term is selected and Continue warns until one is chosen.
                item.IsSelected = string.Equals(item.Content.ToString(), current.Term, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            string year = txtAcademicYear.Text.Trim();
            // Null when no term item is selected, which the check below rejects.
            string term = (cmbTerm.SelectedItem as ComboBoxItem)?.Content?.ToString();

            if (string.IsNullOrWhiteSpace(year) || string.IsNullOrWhiteSpace(term))
            {
                MessageBox.Show("Please select academic year and term.", "Past Record",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The year is stored trimmed, while the term is used exactly as the item's text.
            SelectedCycle = new AcademicCycle(year, term);
            Accepted = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
