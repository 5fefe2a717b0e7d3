/*
 * Shows one checkbox per class in SchoolCatalog.AllClasses, pre-ticked from the staff member's
 * stored comma-separated class list. On save, it writes the ticked names back through
 * StaffPayrollService.AssignClasses. The caller reads Saved after the dialog closes to decide
 * whether to reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GaldeRio.Services;

namespace GaldeRio;

public partial class StaffClassAssignmentWindow : Window
{
    private readonly int staffId;

    public StaffClassAssignmentWindow(int staffId, string staffName, string assignedClasses)
    {
        InitializeComponent();
        this.staffId = staffId;
        txtStaff.Text = staffName;
        // The split trims each entry, so the ", " joined text written on save matches class names
        // exactly. A null list pre-ticks nothing, and stored names missing from the catalog get no
        // box.
        HashSet<string> assigned = new((assignedClasses ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        foreach (string className in SchoolCatalog.AllClasses)
        {
            pnlClasses.Children.Add(new CheckBox
            {
                Content = className,
                IsChecked = assigned.Contains(className),
                Width = 140,
                Margin = new Thickness(0, 0, 10, 12),
                FontSize = 14
            });
        }
    }

    public bool Saved { get; private set; }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        List<string> selected = [];
        foreach (UIElement element in pnlClasses.Children)
        {
            if (element is CheckBox box && box.IsChecked == true)
            {
                selected.Add(box.Content!.ToString()!);
            }
        }

        StaffPayrollService.AssignClasses(staffId, string.Join(", ", selected));
        // Saved is set only on this path, so closing with Cancel or the window frame leaves it
        // false.
        Saved = true;
        MessageBox.Show("Class assignment saved.", "Staff Class Assignment", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e) => Close();
}
