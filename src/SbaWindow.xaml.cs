/*
 * Loads every student in a chosen class with their saved marks for one subject in the current
 * academic year and term, lets staff edit them in a grid, and writes the whole grid back in one
 * transaction. Each grid row is an SbaRow that clamps its raw marks and recomputes its weighted
 * scores, grade and remark whenever a mark changes. Subject positions are ranked across all rows
 * only when the grid is loaded and again just before saving, not on each edit. The academic cycle
 * is read once when the window is built, and both loading and saving use it.
 */
using GaldeRio.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GaldeRio;

public partial class SbaWindow : Window
{
    /// <summary>
    /// Null means no restriction, and every class in SchoolCatalog.AllClasses is offered.
    /// </summary>
    private readonly List<string>? allowedClasses;
    /// <summary>
    /// Read only in the constructor, so every load and save in this window uses the same year and
    /// term.
    /// </summary>
    private readonly AcademicCycle activeCycle;

    /// <summary>
    /// Passes null for the class list, which opens the window with all classes.
    /// </summary>
    public SbaWindow() : this(null)
    {
    }

    public SbaWindow(List<string>? allowedClasses)
    {
        InitializeComponent();
        this.allowedClasses = allowedClasses;
        // The cycle is fetched before any load can run, because LoadSbaRows and btnSave_Click both
        // bind its Year and Term.
        activeCycle = DatabaseService.GetAcademicCycle();
        LoadClasses();
        LoadSubjects();
    }

    private void LoadClasses()
    {
        var classes = allowedClasses ?? SchoolCatalog.AllClasses;
        foreach (var currentClass in classes)
        {
            cmbClass.Items.Add(currentClass);
        }
    }

    /// <summary>
    /// These strings are compared exactly with SbaScores.Subject when loading and are written as
    /// Subject when saving, so changing a spelling stops earlier saved marks from matching.
    /// </summary>
    private void LoadSubjects()
    {
        var subjects = new[]
        {
            "English Language",
            "Mathematics",
            "Science",
            "R.M.E",
            "Creative Arts",
            "Computing",
            "French",
            "History",
            "Ghanaian Language",
            "O.W.O.P",
            "Career Technology",
            "Social Studies",
            "Physical Education",
            "Literacy",
            "Numeracy",
            "Creative Arts and Design"
        };

        foreach (var subject in subjects)
        {
            cmbSubject.Items.Add(subject);
        }
    }

    /// <summary>
    /// Also wired to cmbSubject. Clearing the grid makes btnSave_Click refuse to save until Load is
    /// pressed again for the new class or subject.
    /// </summary>
    private void cmbClass_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        dgSba.ItemsSource = null;
    }

    private void btnLoad_Click(object sender, RoutedEventArgs e)
    {
        if (cmbClass.SelectedItem == null || cmbSubject.SelectedItem == null)
        {
            MessageBox.Show(
                "Please select class and subject.",
                "Validation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        LoadSbaRows(cmbClass.SelectedItem.ToString()!, cmbSubject.SelectedItem.ToString()!);
    }

    /// <summary>
    /// The rows are built in name order and the list keeps that order. AssignSubjectPositions only
    /// writes ranks onto them.
    /// </summary>
    private void LoadSbaRows(string classLevel, string subject)
    {
        var rows = new List<SbaRow>();

        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        // The LEFT JOIN gives every student in the class a row even with no saved marks, and
        // COALESCE turns missing marks and positions into 0. A blank or whitespace middle name is
        // left out of the name, so no double space appears.
        command.CommandText = @"
                    SELECT
                        s.Id,
                        s.FirstName ||
                            CASE WHEN trim(COALESCE(s.MiddleName, '')) = '' THEN '' ELSE ' ' || trim(s.MiddleName) END ||
                            ' ' || s.LastName AS StudentName,
                        s.ClassLevel,
                        COALESCE(b.ClassTest1, 0) AS ClassTest1,
                        COALESCE(b.ClassTest2, 0) AS ClassTest2,
                        COALESCE(b.ClassTest3, 0) AS ClassTest3,
                        COALESCE(b.ClassTest4, 0) AS ClassTest4,
                        COALESCE(b.MidTerm, 0) AS MidTerm,
                        COALESCE(b.HomeProject, 0) AS HomeProject,
                        COALESCE(b.ExamMark, 0) AS ExamMark,
                        COALESCE(b.SubjectPosition, 0) AS SubjectPosition
                    FROM Students s
                    LEFT JOIN SbaScores b
                      ON b.StudentId = s.Id
                     AND b.AcademicYear = @year
                     AND b.Term = @term
                     AND b.Subject = @subject
                    WHERE s.ClassLevel = @classLevel
                    ORDER BY s.LastName, s.FirstName";
        command.Parameters.AddWithValue("@year", activeCycle.Year);
        command.Parameters.AddWithValue("@term", activeCycle.Term);
        command.Parameters.AddWithValue("@subject", subject);
        command.Parameters.AddWithValue("@classLevel", classLevel);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Each initializer assignment runs the property setter, so marks read from the
            // database are clamped too. A stored ClassTest1 of 12 would load as 10.
            var row = new SbaRow
            {
                StudentId = Convert.ToInt32(reader["Id"]),
                StudentName = reader["StudentName"].ToString()!,
                ClassLevel = reader["ClassLevel"].ToString()!,
                ClassTest1 = Convert.ToDecimal(reader["ClassTest1"]),
                ClassTest2 = Convert.ToDecimal(reader["ClassTest2"]),
                ClassTest3 = Convert.ToDecimal(reader["ClassTest3"]),
                ClassTest4 = Convert.ToDecimal(reader["ClassTest4"]),
                MidTerm = Convert.ToDecimal(reader["MidTerm"]),
                HomeProject = Convert.ToDecimal(reader["HomeProject"]),
                ExamMark = Convert.ToDecimal(reader["ExamMark"])
            };
            row.Recalculate();
            // The stored position is applied first, but AssignSubjectPositions below overwrites it
            // for every row using the recomputed totals.
            row.SetSubjectPosition(Convert.ToInt32(reader["SubjectPosition"]));
            rows.Add(row);
        }

        AssignSubjectPositions(rows);
        dgSba.ItemsSource = rows;
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        // A null ItemsSource means nothing has been loaded since the window opened or since the
        // class or subject last changed.
        if (cmbClass.SelectedItem == null || cmbSubject.SelectedItem == null || dgSba.ItemsSource == null)
        {
            MessageBox.Show(
                "Please load SBA records first.",
                "Validation Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var subject = cmbSubject.SelectedItem.ToString()!;

        try
        {
            // A cell still being edited is committed first, so its mark is saved and the refresh
            // after the save does not run inside an edit. Rows are then read from the grid's items.
            dgSba.CommitEdit(DataGridEditingUnit.Row, true);
            var rows = dgSba.Items.OfType<SbaRow>().ToList();
            foreach (var row in rows)
            {
                // Totals are recomputed before ranking, so the positions match the scores about to
                // be written.
                row.Recalculate();
            }

            AssignSubjectPositions(rows);

            using var connection = DatabaseService.OpenConnection();
            // If any row's command throws, control goes to the catch and the transaction is
            // disposed without Commit, so no row from this save is kept.
            using var transaction = connection.BeginTransaction();

            foreach (var row in rows)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The upsert needs a unique constraint on (StudentId, AcademicYear, Term,
                // Subject). A repeat save for the same student, term and subject replaces the
                // stored values instead of adding a row.
                command.CommandText = @"
                                    INSERT INTO SbaScores
                                        (StudentId, AcademicYear, Term, ClassLevel, Subject, ClassTest1, ClassTest2, ClassTest3, ClassTest4, MidTerm, HomeProject, SubTotal, ClassScore, ExamMark, ExamScore, TotalScore, Grade, Remark, SubjectPosition, UpdatedAt)
                                    VALUES
                                        (@studentId, @year, @term, @classLevel, @subject, @ct1, @ct2, @ct3, @ct4, @midTerm, @homeProject, @subTotal, @classScore, @examMark, @examScore, @totalScore, @grade, @remark, @subjectPosition, @updatedAt)
                                    ON CONFLICT(StudentId, AcademicYear, Term, Subject)
                                    DO UPDATE SET
                                        ClassLevel = excluded.ClassLevel,
                                        ClassTest1 = excluded.ClassTest1,
                                        ClassTest2 = excluded.ClassTest2,
                                        ClassTest3 = excluded.ClassTest3,
                                        ClassTest4 = excluded.ClassTest4,
                                        MidTerm = excluded.MidTerm,
                                        HomeProject = excluded.HomeProject,
                                        SubTotal = excluded.SubTotal,
                                        ClassScore = excluded.ClassScore,
                                        ExamMark = excluded.ExamMark,
                                        ExamScore = excluded.ExamScore,
                                        TotalScore = excluded.TotalScore,
                                        Grade = excluded.Grade,
                                        Remark = excluded.Remark,
                                        SubjectPosition = excluded.SubjectPosition,
                                        UpdatedAt = excluded.UpdatedAt";
                command.Parameters.AddWithValue("@studentId", row.StudentId);
                command.Parameters.AddWithValue("@year", activeCycle.Year);
                command.Parameters.AddWithValue("@term", activeCycle.Term);
                command.Parameters.AddWithValue("@classLevel", row.ClassLevel);
                command.Parameters.AddWithValue("@subject", subject);
                command.Parameters.AddWithValue("@ct1", row.ClassTest1);
                command.Parameters.AddWithValue("@ct2", row.ClassTest2);
                command.Parameters.AddWithValue("@ct3", row.ClassTest3);
                command.Parameters.AddWithValue("@ct4", row.ClassTest4);
                command.Parameters.AddWithValue("@midTerm", row.MidTerm);
                command.Parameters.AddWithValue("@homeProject", row.HomeProject);
                command.Parameters.AddWithValue("@subTotal", row.SubTotal);
                command.Parameters.AddWithValue("@classScore", row.ClassScore);
                command.Parameters.AddWithValue("@examMark", row.ExamMark);
                command.Parameters.AddWithValue("@examScore", row.ExamScore);
                command.Parameters.AddWithValue("@totalScore", row.TotalScore);
                command.Parameters.AddWithValue("@grade", row.Grade);
                command.Parameters.AddWithValue("@remark", row.Remark);
                command.Parameters.AddWithValue("@subjectPosition", row.SubjectPosition);
                // The round-trip "O" format stores an ISO 8601 timestamp with its offset. It is
                // taken per row, so rows in one save can differ slightly.
                command.Parameters.AddWithValue("@updatedAt", DateTimeOffset.Now.ToString("O"));
                command.ExecuteNonQuery();
            }

            transaction.Commit();
            // Redraws the grid so the positions assigned during this save are shown.
            dgSba.Items.Refresh();
            MessageBox.Show(
                "SBA scores saved.",
                "SBA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"SBA scores could not be saved.\n\n{ex.Message}",
                "SBA Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Uses standard competition ranking: tied totals share a position and the next distinct total
    /// skips ahead by the tie count. Totals 80, 75, 75 and 60 give positions 1, 2, 2 and 4. An
    /// empty list assigns nothing.
    /// </summary>
    private static void AssignSubjectPositions(List<SbaRow> rows)
    {
        decimal? previousScore = null;
        var position = 0;
        var itemsBefore = 0;

        // The name tie-break only fixes the walk order. Tied rows still get the same position.
        foreach (var row in rows
            .OrderByDescending(item => item.TotalScore)
            .ThenBy(item => item.StudentName))
        {
            itemsBefore++;

            // itemsBefore counts rows seen so far, so a new total takes its 1-based place in the
            // sorted order.
            if (previousScore == null || row.TotalScore != previousScore.Value)
            {
                previousScore = row.TotalScore;
                position = itemsBefore;
            }

            row.SetSubjectPosition(position);
        }
    }

    /// <summary>
    /// One grid row per student. The DataGrid builds its columns from these public properties, and
    /// the derived values with private setters can only be set from inside this class.
    /// </summary>
    public sealed class SbaRow : INotifyPropertyChanged
    {
        private decimal classTest1;
        private decimal classTest2;
        private decimal classTest3;
        private decimal classTest4;
        private decimal midTerm;
        private decimal homeProject;
        private decimal examMark;

        public event PropertyChangedEventHandler? PropertyChanged;

        public int StudentId { get; set; }

        public string StudentName { get; set; } = "";

        public string ClassLevel { get; set; } = "";

        /// <summary>
        /// Every mark setter clamps first and then recalculates, so the derived scores never
        /// reflect an out-of-range mark.
        /// </summary>
        public decimal ClassTest1
        {
            get => classTest1;
            set
            {
                // Four tests at 0–10 each, a mid-term at 0–20 and a project at 0–40 cap SubTotal
                // at 100.
                classTest1 = Clamp(value, 0, 10);
                Recalculate();
            }
        }

        public decimal ClassTest2
        {
            get => classTest2;
            set
            {
                classTest2 = Clamp(value, 0, 10);
                Recalculate();
            }
        }

        public decimal ClassTest3
        {
            get => classTest3;
            set
            {
                classTest3 = Clamp(value, 0, 10);
                Recalculate();
            }
        }

        public decimal ClassTest4
        {
            get => classTest4;
            set
            {
                classTest4 = Clamp(value, 0, 10);
                Recalculate();
            }
        }

        public decimal MidTerm
        {
            get => midTerm;
            set
            {
                midTerm = Clamp(value, 0, 20);
                Recalculate();
            }
        }

        public decimal HomeProject
        {
            get => homeProject;
            set
            {
                homeProject = Clamp(value, 0, 40);
                Recalculate();
            }
        }

        public decimal ExamMark
        {
            get => examMark;
            set
            {
                // The exam mark is capped at 100, so ExamScore and ClassScore each top out at 50
                // and TotalScore at 100.
                examMark = Clamp(value, 0, 100);
                Recalculate();
            }
        }

        public decimal SubTotal { get; private set; }

        public decimal ClassScore { get; private set; }

        public decimal ExamScore { get; private set; }

        public decimal TotalScore { get; private set; }

        public string Grade { get; private set; } = "";

        public string Remark { get; private set; } = "";

        /// <summary>
        /// Changed only by SetSubjectPosition. Recalculate leaves it alone, so edits do not re-rank
        /// until the next load or save.
        /// </summary>
        public int SubjectPosition { get; private set; }

        public string SubjectPositionText => SbaReportService.FormatPosition(SubjectPosition);

        /// <summary>
        /// Worked example: tests 8, 7, 9 and 6, mid-term 15 and project 35 give SubTotal 80 and
        /// ClassScore 40.00. An exam mark of 70 gives ExamScore 35.00, so TotalScore is 75.00.
        /// </summary>
        public void Recalculate()
        {
            SubTotal = ClassTest1 + ClassTest2 + ClassTest3 + ClassTest4 + MidTerm + HomeProject;
            // Math.Round rounds halves to even by default, so an ExamMark of 67.25 gives 33.625,
            // which becomes 33.62.
            ClassScore = Math.Round(SubTotal * 0.5M, 2);
            ExamScore = Math.Round(ExamMark * 0.5M, 2);
            TotalScore = ClassScore + ExamScore;

            // Grade and Remark come from SbaGradingService.Grade using the rounded TotalScore.
            var grade = SbaGradingService.Grade(TotalScore);
            Grade = grade.Grade;
            Remark = grade.Remark;

            // Only the derived properties are announced here, so bound grid cells refresh as soon
            // as a mark changes.
            OnChanged(nameof(SubTotal));
            OnChanged(nameof(ClassScore));
            OnChanged(nameof(ExamScore));
            OnChanged(nameof(TotalScore));
            OnChanged(nameof(Grade));
            OnChanged(nameof(Remark));
        }

        /// <summary>
        /// Raises change events for SubjectPositionText as well, because that value is computed
        /// from SubjectPosition.
        /// </summary>
        public void SetSubjectPosition(int position)
        {
            SubjectPosition = position;
            OnChanged(nameof(SubjectPosition));
            OnChanged(nameof(SubjectPositionText));
        }

        /// <summary>
        /// Returns the bound itself when the value falls outside it, so typing 15 for a test stores
        /// 10.
        /// </summary>
        private static decimal Clamp(decimal value, decimal min, decimal max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        private void OnChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
