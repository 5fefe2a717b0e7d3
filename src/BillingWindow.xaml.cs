/*
 * Lets staff define term fees for the active academic year and shows the saved fees in a grid. The
 * constructor reads the active cycle once, and both the grid query and the save are keyed by its
 * year. The combo box handlers show or hide the department, bill type, class and fee name inputs
 * depending on category and bill type, and they fill the class list from the school catalog.
 * Saving checks the inputs, fills defaults for fields that don't apply, and upserts one row per
 * unique combination. It then resets the form and reloads the grid.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using GaldeRio.Services;

namespace GaldeRio
{
    public partial class BillingWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and never replaced, so every query and save in this window
        /// uses the year that was active when the window opened.
        /// </summary>
        private AcademicCycle activeCycle;

        public BillingWindow()
        {
            InitializeComponent();
            activeCycle = DatabaseService.GetAcademicCycle();
            txtAcademicYear.Text = activeCycle.Year;
            LoadBills();
        }

        /// <summary>
        /// Choices are matched by their ComboBoxItem display text, so changing a Content string in
        /// the XAML silently changes which branch runs.
        /// </summary>
        private void cmbCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns without changing any panel when the selection is cleared, as happens when a
            // save resets SelectedIndex to -1. It also returns if the panels don't exist yet.
            if (pnlDepartment == null || cmbCategory.SelectedItem == null) return;
            string selected = ((ComboBoxItem)cmbCategory.SelectedItem).Content.ToString();
            if (selected == "Existing Student Bill")
            {
                pnlDepartment.Visibility = Visibility.Visible;
                pnlBillType.Visibility = Visibility.Visible;
            }
            else
            {
                pnlDepartment.Visibility = Visibility.Collapsed;
                pnlBillType.Visibility = Visibility.Collapsed;
                pnlClass.Visibility = Visibility.Collapsed;
                pnlBillName.Visibility = Visibility.Collapsed;
                // Clearing these selections also fires their own SelectionChanged handlers. Both
                // of those return early or just empty the class list, so the reset cannot reopen
                // any panel.
                cmbDepartment.SelectedIndex = -1;
                cmbBillType.SelectedIndex = -1;
                cmbClass.Items.Clear();
                txtBillName.Clear();
            }
        }

        private void cmbBillType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (pnlClass == null || pnlBillName == null || cmbBillType.SelectedItem == null) return;

            string selected = ((ComboBoxItem)cmbBillType.SelectedItem).Content.ToString();
            bool isSpecial = selected == "Special Fee";
            pnlClass.Visibility = isSpecial ? Visibility.Visible : Visibility.Collapsed;
            pnlBillName.Visibility = isSpecial ? Visibility.Visible : Visibility.Collapsed;

            if (!isSpecial)
            {
                cmbClass.Items.Clear();
                txtBillName.Clear();
                return;
            }

            // The class list depends on both the department and the bill type, which is why this
            // handler and the department handler share LoadClassesForDepartment.
            LoadClassesForDepartment();
        }

        private void cmbDepartment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadClassesForDepartment();
        }

        private void LoadClassesForDepartment()
        {
            if (cmbClass == null) return;
            // The list is cleared before the early returns, so a stale class from an earlier
            // department or bill type never stays selectable.
            cmbClass.Items.Clear();
            if (cmbDepartment.SelectedItem == null || cmbBillType.SelectedItem == null) return;
            if (((ComboBoxItem)cmbBillType.SelectedItem).Content.ToString() != "Special Fee") return;

            string selectedDepartment = ((ComboBoxItem)cmbDepartment.SelectedItem).Content.ToString();
            // The department's display text must exactly match a key in SchoolCatalog.Departments.
            // For example, "J.H.S" lists that key's classes, and an unmatched name leaves the list
            // empty.
            if (!SchoolCatalog.Departments.ContainsKey(selectedDepartment)) return;

            foreach (string className in SchoolCatalog.Departments[selectedDepartment])
            {
                cmbClass.Items.Add(className);
            }
        }

        private void LoadBills()
        {
            try
            {
                using (SqliteConnection conn = DatabaseService.OpenConnection())
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // Amounts are stored as whole pesewas and formatted here. For example,
                        // AmountPesewas 12550 becomes 125.5 and shows as "GHS 125.50". Term is
                        // sorted as text, which puts "First-Term" before "Second-Term".
                        cmd.CommandText = @"
                        SELECT
                            Id,
                            AcademicYear,
                            Term,
                            Category,
                            Department,
                            BillType,
                            ClassLevel,
                            BillName,
                            printf('GHS %.2f', AmountPesewas / 100.0) AS Amount
                        FROM TermBills
                        WHERE AcademicYear = @year
                        ORDER BY Term, Category, Department";
                        cmd.Parameters.AddWithValue("@year", activeCycle.Year);

                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            DataTable dt = new DataTable();
                            dt.Load(reader);
                            // The grid auto-generates its columns, so the aliases in the SELECT
                            // become the column headers.
                            dgBills.ItemsSource = dt.DefaultView;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If loading fails, the grid keeps whatever it was showing before.
                MessageBox.Show(
                    "Bills could not be loaded.\n\n" + ex.Message,
                    "Database Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnSaveBill_Click(object sender, RoutedEventArgs e)
        {
            if (cmbTerm.SelectedItem == null || cmbCategory.SelectedItem == null || string.IsNullOrWhiteSpace(txtAmount.Text))
            {
                MessageBox.Show("Please fill out all required fields.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string term = ((ComboBoxItem)cmbTerm.SelectedItem).Content.ToString();
            string category = ((ComboBoxItem)cmbCategory.SelectedItem).Content.ToString();
            // These defaults are stored for a New Entrance Bill, so every such bill uses Department
            // "All", ClassLevel "All" and an empty BillName.
            string department = "All";
            string billType = "Tuition / Main Fee";
            string classLevel = "All";
            string displayBillName = "";

            if (category == "Existing Student Bill")
            {
                if (cmbDepartment.SelectedItem == null)
                {
                    MessageBox.Show("Please select a department for existing students.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                department = ((ComboBoxItem)cmbDepartment.SelectedItem).Content.ToString();

                if (cmbBillType.SelectedItem == null)
                {
                    MessageBox.Show("Please select the bill type.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                billType = ((ComboBoxItem)cmbBillType.SelectedItem).Content.ToString();
                // A tuition bill stores its bill type as its name. Because BillName is part of the
                // conflict key, each department ends up with one tuition row per term.
                displayBillName = billType;

                if (billType == "Special Fee")
                {
                    if (cmbClass.SelectedItem == null)
                    {
                        MessageBox.Show("Please select the class for this special fee.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(txtBillName.Text))
                    {
                        MessageBox.Show("Please enter the actual special fee name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The class items were added as plain strings, so ToString returns the class
                    // name itself.
                    classLevel = cmbClass.SelectedItem.ToString();
                    displayBillName = txtBillName.Text.Trim();
                }
            }

            // Zero and negative amounts are rejected even when the text parses.
            if (!Money.TryParsePesewas(txtAmount.Text, out long amountPesewas) || amountPesewas <= 0)
            {
                MessageBox.Show("Please enter a valid positive bill amount.", "Invalid Amount", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using (SqliteConnection conn = DatabaseService.OpenConnection())
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // The ON CONFLICT target only works if TermBills has a unique constraint
                        // on exactly these seven columns. When the same combination is saved
                        // again, the existing row's two amount columns take the new values instead
                        // of a second row being added.
                        cmd.CommandText = @"
                        INSERT INTO TermBills (AcademicYear, Term, Category, Department, BillType, ClassLevel, BillName, Amount, AmountPesewas)
                        VALUES (@year, @term, @category, @department, @billType, @classLevel, @billName, @legacyAmount, @amountPesewas)
                        ON CONFLICT(AcademicYear, Term, Category, Department, BillType, ClassLevel, BillName)
                        DO UPDATE SET
                            Amount = excluded.Amount,
                            AmountPesewas = excluded.AmountPesewas";
                        cmd.Parameters.AddWithValue("@year", activeCycle.Year);
                        cmd.Parameters.AddWithValue("@term", term);
                        cmd.Parameters.AddWithValue("@category", category);
                        cmd.Parameters.AddWithValue("@department", department);
                        cmd.Parameters.AddWithValue("@billType", billType);
                        cmd.Parameters.AddWithValue("@classLevel", classLevel);
                        cmd.Parameters.AddWithValue("@billName", displayBillName);
                        // Both amount columns are filled from the same parsed pesewas value, and
                        // the update writes both, so they always change together.
                        cmd.Parameters.AddWithValue("@legacyAmount", Money.ToDecimal(amountPesewas));
                        cmd.Parameters.AddWithValue("@amountPesewas", amountPesewas);

                        cmd.ExecuteNonQuery();
                    }
                }

                MessageBox.Show("Term bill configuration saved.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                // The term selection is kept, so several fees for one term can be entered one
                // after another. Resetting the category does not hide the panels that are already
                // visible.
                txtAmount.Clear();
                txtBillName.Clear();
                cmbCategory.SelectedIndex = -1;
                cmbDepartment.SelectedIndex = -1;
                cmbBillType.SelectedIndex = -1;
                cmbClass.Items.Clear();
                LoadBills();
            }
            catch (Exception ex)
            {
                // On failure nothing is reset, so the entered values stay in place for another
                // try.
                MessageBox.Show(
                    "Bill configuration could not be saved.\n\n" + ex.Message,
                    "Database Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
