/*
 * Shows one printable payslip card for each processed salary payment, stacked under the school
 * header, with a count summary above. The constructor builds every card up front, so the window
 * shows a fixed snapshot of the list it was given. Print sends the header and all the cards as one
 * visual, and the summary and buttons stay off the printout.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GaldeRio.Services;

namespace GaldeRio
{
    public partial class SalaryPayslipWindow : Window
    {
        public SalaryPayslipWindow(IReadOnlyList<SalaryPaymentResult> payments, string monthKey)
        {
            InitializeComponent(); 

            txtSummary.Text = $"{payments.Count} salary payment(s) processed for {monthKey}.";
            ReportHeaderService.ApplyHeader(pnlSchoolHeader);
            // An empty list leaves only the header and a summary reading 0 salary payment(s).
            foreach (var payment in payments)
                pnlPayslips.Children.Add(BuildPayslip(payment));
        }

        private static Border BuildPayslip(SalaryPaymentResult payment)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // The label column has a fixed width of 170 units, and values take the remaining
            // width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Each pair is a label and its display text. A pair added here appears on the slip in
            // this order with no other change.
            var rows = new[]
            {
                ("Staff", payment.StaffName),
                ("Month", payment.MonthKey),
                ("Base Salary", payment.BaseSalary),
                ("Deductions", payment.Deductions),
                ("Additions", payment.Additions),
                ("Net Salary Paid", payment.NetSalary),
                ("Paid At", payment.PaidAt),
            };

            for (int i = 0; i < rows.Length; i++)
            {
                // Adding one auto-height row per pair keeps index i equal to the grid row used
                // below, so each label and its value share a line.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var label = new TextBlock
                {
                    Text = rows[i].Item1,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.SlateGray,
                    Margin = new Thickness(0, 4, 12, 4),
                };
                var value = new TextBlock
                {
                    Text = rows[i].Item2,
                    Foreground = Brushes.Black,
                    Margin = new Thickness(0, 4, 0, 4),
                };
                Grid.SetRow(label, i);
                Grid.SetColumn(label, 0);
                Grid.SetRow(value, i);
                Grid.SetColumn(value, 1);
                grid.Children.Add(label);
                grid.Children.Add(value);
            }

            return new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.LightSteelBlue,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18),
                Margin = new Thickness(0, 0, 0, 16),
                Child = grid,
            };
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            // Nothing prints when the dialog is cancelled.
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() == true)
                dialog.PrintVisual(pnlPrint, "ZENNEBEX Salary Pay Slips");
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
