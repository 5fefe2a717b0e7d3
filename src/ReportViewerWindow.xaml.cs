using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GaldeRio.Services;

namespace GaldeRio
{
    public partial class ReportViewerWindow : Window
    {
        public ReportViewerWindow(ReportResult report)
        {
            InitializeComponent(); 
            ReportHeaderService.ApplyHeader(pnlSchoolHeader);

            txtTitle.Text = report.Title;
            txtSubtitle.Text = report.Subtitle;
            txtTotal.Text = report.TotalText;
            dgReport.ItemsSource = report.Data.DefaultView;
        }

        private void dgReport_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Binds by indexer, so a column name with dots (the subjects "R.M.E" and "O.W.O.P") is not
            // read as a property chain.
            if (e.Column is DataGridBoundColumn column)
                column.Binding = new Binding($"[{e.PropertyName}]");
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() == true)
                dialog.PrintVisual(pnlReport, txtTitle.Text);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
