/*
 * Builds end-of-term class rankings and per-student report data from the SQLite tables for the
 * current academic year and term. It also reads and upserts each student's term comment. Every
 * public entry point gets the current cycle from DatabaseService and derives the subject list from
 * the scores recorded for that class and term. It then passes both into BuildBroadsheetRows, which
 * loads the class roster, fills in per-subject scores, totals them and assigns tied positions. The
 * broadsheet grid, the summary list and the single-student report all reuse that ranking, so they
 * agree on totals and positions. Each helper opens and disposes its own connection, and nothing is
 * cached between calls.
 */
namespace GaldeRio.Services;

public static class SbaReportService
{
    /// <summary>
    /// One subject line on a student's terminal report, read as stored; the text properties format
    /// the raw values, so a SubjectPosition of 0 displays as blank.
    /// </summary>
    public sealed class SubjectScore
    {
        public string Subject { get; set; } = "";
        public decimal TotalScore { get; set; }
        public string Grade { get; set; } = "";
        public string Remark { get; set; } = "";
        public int SubjectPosition { get; set; }
        public string TotalScoreText => FormatScore(TotalScore);
        public string SubjectPositionText => FormatPosition(SubjectPosition);
    }

    /// <summary>
    /// One roster row on the broadsheet. Scores is keyed without regard to letter case, so a
    /// subject spelled with different capitals shares a single entry.
    /// </summary>
    public sealed class BroadsheetStudent
    {
        public int StudentId { get; set; }
        public string StudentName { get; set; } = "";
        public string ClassLevel { get; set; } = "";
        public Dictionary<string, decimal> Scores { get; } = new(StringComparer.OrdinalIgnoreCase);
        public decimal TotalScore { get; set; }
        public int Position { get; set; }
        public string PositionText => FormatPosition(Position);
    }

    /// <summary>
    /// Teacher-entered remarks for one student in one year and term; fields never filled in stay as
    /// empty strings rather than null.
    /// </summary>
    public sealed class TerminalReportComment
    {
        public int StudentId { get; set; }
        public string AcademicYear { get; set; } = "";
        public string Term { get; set; } = "";
        public string Conduct { get; set; } = "";
        public string Attitude { get; set; } = "";
        public string Interest { get; set; } = "";
        public string ClassTeacherRemarks { get; set; } = "";
        public string PromoteTo { get; set; } = "";
    }

    /// <summary>
    /// List item for choosing whose report to open; Position already holds the formatted ordinal
    /// text, not the number.
    /// </summary>
    public sealed class TerminalReportStudentSummary
    {
        public int StudentId { get; set; }
        public string StudentName { get; set; } = "";
        public string ClassLevel { get; set; } = "";
        public decimal TotalScore { get; set; }
        public string Position { get; set; } = "";
    }

    /// <summary>
    /// Everything one printed terminal report needs. ClassPopulation counts the whole enrolled
    /// roster, including students with no scores this term.
    /// </summary>
    public sealed class TerminalReportData
    {
        public int StudentId { get; set; }
        public string StudentName { get; set; } = "";
        public string AcademicYear { get; set; } = "";
        public string Term { get; set; } = "";
        public string NextTermBegins { get; set; } = "";
        public string ClassLevel { get; set; } = "";
        public decimal TotalScore { get; set; }
        public int ClassPopulation { get; set; }
        public string Position { get; set; } = "";
        public int PresentCount { get; set; }
        public int OpenDays { get; set; }
        public List<SubjectScore> Subjects { get; set; } = [];
        public TerminalReportComment? Comment { get; set; }
    }

    private sealed class StudentIdentity
    {
        public int StudentId { get; set; }
        public string StudentName { get; set; } = "";
        public string ClassLevel { get; set; } = "";
    }

    private sealed class AttendanceCount
    {
        public int Present { get; set; }
        public int OpenDays { get; set; }
    }

    /// <summary>
    /// Produces a string grid with the name first, then one column per subject, then the total and
    /// the position. Columns come from the scores table, so a subject nobody was scored in this
    /// term gets no column.
    /// </summary>
    public static ReportResult BroadsheetReport(string classLevel)
    {
        var cycle = DatabaseService.GetAcademicCycle();
        var subjects = GetSubjects(classLevel, cycle);
        var students = BuildBroadsheetRows(classLevel, cycle, subjects);

        var table = new System.Data.DataTable();
        table.Columns.Add("Student Name");
        foreach (var subject in subjects)
        {
            table.Columns.Add(subject);
        }
        table.Columns.Add("Total Score");
        table.Columns.Add("Position");

        // Rows follow rank, and students tied on a position are listed alphabetically by display
        // name.
        foreach (var student in students.OrderBy(row => row.Position).ThenBy(row => row.StudentName))
        {
            var row = table.NewRow();
            row["Student Name"] = student.StudentName;
            foreach (var subject in subjects)
            {
                // A missing score shows as an empty cell, while the total counts it as 0.
                row[subject] = student.Scores.TryGetValue(subject, out var score) ? FormatScore(score) : "";
            }

            row["Total Score"] = FormatScore(student.TotalScore);
            row["Position"] = student.PositionText;
            table.Rows.Add(row);
        }

        // The count includes every enrolled student, scored or not.
        return new ReportResult
        {
            Title = "Broadsheet",
            Subtitle = $"{classLevel} - {cycle.Year} / {cycle.Term}",
            Data = table,
            TotalText = $"Total Students: {students.Count}"
        };
    }

    /// <summary>
    /// Uses the same ranking and ordering as BroadsheetReport, but returns objects instead of a
    /// table.
    /// </summary>
    public static List<TerminalReportStudentSummary> GetTerminalReportSummaries(string classLevel)
    {
        var cycle = DatabaseService.GetAcademicCycle();
        var subjects = GetSubjects(classLevel, cycle);
        return BuildBroadsheetRows(classLevel, cycle, subjects)
            .OrderBy(row => row.Position)
            .ThenBy(row => row.StudentName)
            .Select(row => new TerminalReportStudentSummary
            {
                StudentId = row.StudentId,
                StudentName = row.StudentName,
                ClassLevel = row.ClassLevel,
                TotalScore = row.TotalScore,
                Position = row.PositionText
            })
            .ToList();
    }

    /// <summary>
    /// The class is taken from the student's current record. GetStudent throws
    /// InvalidOperationException for an unknown id, so no report is built for one.
    /// </summary>
    public static TerminalReportData GetTerminalReport(int studentId)
    {
        var cycle = DatabaseService.GetAcademicCycle();
        var student = GetStudent(studentId);
        var subjects = GetSubjects(student.ClassLevel, cycle);
        var broadsheet = BuildBroadsheetRows(student.ClassLevel, cycle, subjects);
        // The fallback lets the report still be built if the student is absent from the roster
        // just loaded; it carries a total of 0 and a Position of 0, which renders as an empty
        // string.
        var ranked = broadsheet.FirstOrDefault(row => row.StudentId == studentId)
            ?? new BroadsheetStudent
            {
                StudentId = studentId,
                StudentName = student.StudentName,
                ClassLevel = student.ClassLevel
            };

        var attendance = GetAttendanceCount(studentId, student.ClassLevel, cycle);
        // Subject lines come from GetSubjectScores, which reads Grade, Remark and SubjectPosition
        // as stored, whereas the overall position here is computed by AssignPositions.
        return new TerminalReportData
        {
            StudentId = studentId,
            StudentName = student.StudentName,
            AcademicYear = cycle.Year,
            Term = cycle.Term,
            NextTermBegins = GetNextTermBeginning(cycle),
            ClassLevel = student.ClassLevel,
            TotalScore = ranked.TotalScore,
            ClassPopulation = broadsheet.Count,
            Position = ranked.PositionText,
            PresentCount = attendance.Present,
            OpenDays = attendance.OpenDays,
            Subjects = GetSubjectScores(studentId, cycle),
            Comment = GetComment(studentId, cycle)
        };
    }

    /// <summary>
    /// Without a cycle argument the current one is used. When no row exists, a blank comment keyed
    /// to the student, year and term is returned, ready to be filled in and passed to SaveComment.
    /// </summary>
    public static TerminalReportComment GetComment(int studentId, AcademicCycle? cycle = null)
    {
        cycle ??= DatabaseService.GetAcademicCycle();
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
                              SELECT Conduct, Attitude, Interest, ClassTeacherRemarks, PromoteTo
                              FROM TerminalReportComments
                              WHERE StudentId = @studentId AND AcademicYear = @year AND Term = @term
                              """;
        command.Parameters.AddWithValue("@studentId", studentId);
        command.Parameters.AddWithValue("@year", cycle.Year);
        command.Parameters.AddWithValue("@term", cycle.Term);
        using var reader = command.ExecuteReader();
        if (reader.Read())
        {
            return new TerminalReportComment
            {
                StudentId = studentId,
                AcademicYear = cycle.Year,
                Term = cycle.Term,
                Conduct = reader["Conduct"].ToString() ?? "",
                Attitude = reader["Attitude"].ToString() ?? "",
                Interest = reader["Interest"].ToString() ?? "",
                ClassTeacherRemarks = reader["ClassTeacherRemarks"].ToString() ?? "",
                PromoteTo = reader["PromoteTo"].ToString() ?? ""
            };
        }

        return new TerminalReportComment
        {
            StudentId = studentId,
            AcademicYear = cycle.Year,
            Term = cycle.Term
        };
    }

    /// <summary>
    /// Inserts or overwrites the row keyed on StudentId, AcademicYear and Term; the ON CONFLICT
    /// clause needs those three columns to carry a unique constraint or index. Year and term always
    /// come from the current cycle, never from the comment's own AcademicYear and Term.
    /// </summary>
    public static void SaveComment(TerminalReportComment comment)
    {
        var cycle = DatabaseService.GetAcademicCycle();
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
                              INSERT INTO TerminalReportComments
                                  (StudentId, AcademicYear, Term, Conduct, Attitude, Interest, ClassTeacherRemarks, PromoteTo, UpdatedAt)
                              VALUES
                                  (@studentId, @year, @term, @conduct, @attitude, @interest, @remarks, @promoteTo, @updatedAt)
                              ON CONFLICT(StudentId, AcademicYear, Term)
                              DO UPDATE SET
                                  Conduct = excluded.Conduct,
                                  Attitude = excluded.Attitude,
                                  Interest = excluded.Interest,
                                  ClassTeacherRemarks = excluded.ClassTeacherRemarks,
                                  PromoteTo = excluded.PromoteTo,
                                  UpdatedAt = excluded.UpdatedAt
                              """;
        command.Parameters.AddWithValue("@studentId", comment.StudentId);
        command.Parameters.AddWithValue("@year", cycle.Year);
        command.Parameters.AddWithValue("@term", cycle.Term);
        // Null fields are stored as empty strings, which matches what GetComment returns for
        // unfilled fields.
        command.Parameters.AddWithValue("@conduct", comment.Conduct ?? "");
        command.Parameters.AddWithValue("@attitude", comment.Attitude ?? "");
        command.Parameters.AddWithValue("@interest", comment.Interest ?? "");
        command.Parameters.AddWithValue("@remarks", comment.ClassTeacherRemarks ?? "");
        command.Parameters.AddWithValue("@promoteTo", comment.PromoteTo ?? "");
        // The round-trip "O" format gives an ISO 8601 local timestamp that includes its UTC
        // offset.
        command.Parameters.AddWithValue("@updatedAt", DateTimeOffset.Now.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Turns a rank into English ordinal text, for example 1 gives "1st", 22 gives "22nd", 13 gives
    /// "13th" and 0 or less gives an empty string.
    /// </summary>
    public static string FormatPosition(int position)
    {
        if (position <= 0)
        {
            return "";
        }

        // 11, 12 and 13, and likewise 111 to 113, take "th" even though their last digit would
        // otherwise pick "st", "nd" or "rd".
        var modulo100 = position % 100;
        if (modulo100 is >= 11 and <= 13)
        {
            return $"{position}th";
        }

        // For example, 101 % 10 is 1, giving "101st", and 44 % 10 is 4, giving "44th".
        return (position % 10) switch
        {
            1 => $"{position}st",
            2 => $"{position}nd",
            3 => $"{position}rd",
            _ => $"{position}th"
        };
    }

    /// <summary>
    /// Starts from the enrolled roster, so every student in the class gets a row even if they have
    /// no scores. It then attaches the scores for that class and term, sums them and ranks the list
    /// in place.
    /// </summary>
    private static List<BroadsheetStudent> BuildBroadsheetRows(string classLevel, AcademicCycle cycle, List<string> subjects)
    {
        var students = LoadStudents(classLevel);
        using (var connection = DatabaseService.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                                  SELECT StudentId, Subject, TotalScore
                                  FROM SbaScores
                                  WHERE AcademicYear = @year AND Term = @term AND ClassLevel = @classLevel
                                  """;
            command.Parameters.AddWithValue("@year", cycle.Year);
            command.Parameters.AddWithValue("@term", cycle.Term);
            command.Parameters.AddWithValue("@classLevel", classLevel);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var studentId = Convert.ToInt32(reader["StudentId"]);
                // Score rows whose student is not on the current roster of this class are dropped.
                // The lookup scans the roster once for each score row.
                var student = students.FirstOrDefault(row => row.StudentId == studentId);
                if (student is null)
                {
                    continue;
                }

                var subject = reader["Subject"].ToString() ?? "";
                var score = Convert.ToDecimal(reader["TotalScore"]);
                // If two rows name the same subject, ignoring case, the later one replaces the
                // earlier.
                student.Scores[subject] = score;
            }
        }

        foreach (var student in students)
        {
            // Only the listed subjects are summed, and a missing subject adds 0: 70 in one subject
            // and 65.5 in another give 135.5, and a student with no scores totals 0 and still
            // takes a position.
            student.TotalScore = subjects.Sum(subject => student.Scores.TryGetValue(subject, out var score) ? score : 0);
        }

        AssignPositions(students);
        return students;
    }

    private static List<BroadsheetStudent> LoadStudents(string classLevel)
    {
        var students = new List<BroadsheetStudent>();
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        // The display name is built in SQL; a null or blank middle name is left out so no double
        // space appears, giving "FirstName LastName" rather than "FirstName  LastName".
        command.CommandText = """
                              SELECT
                                  Id,
                                  FirstName ||
                                      CASE WHEN trim(COALESCE(MiddleName, '')) = '' THEN '' ELSE ' ' || trim(MiddleName) END ||
                                      ' ' || LastName AS StudentName,
                                  ClassLevel
                              FROM Students
                              WHERE ClassLevel = @classLevel
                              ORDER BY LastName, FirstName
                              """;
        command.Parameters.AddWithValue("@classLevel", classLevel);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            students.Add(new BroadsheetStudent
            {
                StudentId = Convert.ToInt32(reader["Id"]),
                StudentName = reader["StudentName"].ToString() ?? "",
                ClassLevel = reader["ClassLevel"].ToString() ?? ""
            });
        }

        return students;
    }

    /// <summary>
    /// Returns the subject names recorded for this class and term, distinct without regard to
    /// letter case and sorted by name; they become both the broadsheet columns and the set of
    /// subjects that make up each total.
    /// </summary>
    private static List<string> GetSubjects(string classLevel, AcademicCycle cycle)
    {
        var subjects = new List<string>();
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
                              SELECT DISTINCT Subject
                              FROM SbaScores
                              WHERE AcademicYear = @year AND Term = @term AND ClassLevel = @classLevel
                              ORDER BY Subject
                              """;
        command.Parameters.AddWithValue("@year", cycle.Year);
        command.Parameters.AddWithValue("@term", cycle.Term);
        command.Parameters.AddWithValue("@classLevel", classLevel);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A subject spelled in another letter case is the same Scores entry, so only its first
            // spelling is listed; listing both would count that score twice.
            var subject = reader["Subject"].ToString() ?? "";
            if (!subjects.Contains(subject, StringComparer.OrdinalIgnoreCase))
            {
                subjects.Add(subject);
            }
        }

        return subjects;
    }

    /// <summary>
    /// Filtered by student and cycle only, not by class, so every score row the student has for
    /// this term is returned, sorted by subject.
    /// </summary>
    private static List<SubjectScore> GetSubjectScores(int studentId, AcademicCycle cycle)
    {
        var scores = new List<SubjectScore>();
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
                              SELECT Subject, TotalScore, Grade, Remark, SubjectPosition
                              FROM SbaScores
                              WHERE StudentId = @studentId AND AcademicYear = @year AND Term = @term
                              ORDER BY Subject
                              """;
        command.Parameters.AddWithValue("@studentId", studentId);
        command.Parameters.AddWithValue("@year", cycle.Year);
        command.Parameters.AddWithValue("@term", cycle.Term);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            scores.Add(new SubjectScore
            {
                Subject = reader["Subject"].ToString() ?? "",
                TotalScore = Convert.ToDecimal(reader["TotalScore"]),
                Grade = reader["Grade"].ToString() ?? "",
                Remark = reader["Remark"].ToString() ?? "",
                SubjectPosition = Convert.ToInt32(reader["SubjectPosition"])
            });
        }

        return scores;
    }

    /// <summary>
    /// Uses the same name expression as LoadStudents, so a student's name matches between the
    /// report and the broadsheet.
    /// </summary>
    private static StudentIdentity GetStudent(int studentId)
    {
        using var connection = DatabaseService.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
                              SELECT
                                  Id,
                                  FirstName ||
                                      CASE WHEN trim(COALESCE(MiddleName, '')) = '' THEN '' ELSE ' ' || trim(MiddleName) END ||
                                      ' ' || LastName AS StudentName,
                                  ClassLevel
                              FROM Students
                              WHERE Id = @studentId
                              """;
        command.Parameters.AddWithValue("@studentId", studentId);
        using var reader = command.ExecuteReader();
        if (reader.Read())
        {
            return new StudentIdentity
            {
                StudentId = Convert.ToInt32(reader["Id"]),
                StudentName = reader["StudentName"].ToString() ?? "",
                ClassLevel = reader["ClassLevel"].ToString() ?? ""
            };
        }

        throw new InvalidOperationException("Student record could not be found.");
    }

    /// <summary>
    /// Both counts run on one connection, one after the other, and each is scoped to the given
    /// cycle.
    /// </summary>
    private static AttendanceCount GetAttendanceCount(int studentId, string classLevel, AcademicCycle cycle)
    {
        var result = new AttendanceCount();
        using (var connection = DatabaseService.OpenConnection())
        {
            using (var command = connection.CreateCommand())
            {
                // Open days are the distinct dates on which any student currently in the class has
                // an attendance record this term; for example, records on 60 different dates give
                // 60 even if some students were marked on fewer.
                command.CommandText = """
                                      SELECT COUNT(DISTINCT a.Date)
                                      FROM Attendance a
                                      INNER JOIN Students s ON s.Id = a.StudentId
                                      WHERE s.ClassLevel = @classLevel
                                        AND a.AcademicYear = @year
                                        AND a.Term = @term
                                      """;
                command.Parameters.AddWithValue("@classLevel", classLevel);
                command.Parameters.AddWithValue("@year", cycle.Year);
                command.Parameters.AddWithValue("@term", cycle.Term);
                result.OpenDays = Convert.ToInt32(command.ExecuteScalar());
            }

            using (var command = connection.CreateCommand())
            {
                // Counts only rows whose Status is exactly 'Present'; any other status adds
                // nothing.
                command.CommandText = """
                                      SELECT COUNT(*)
                                      FROM Attendance
                                      WHERE StudentId = @studentId
                                        AND AcademicYear = @year
                                        AND Term = @term
                                        AND Status = 'Present'
                                      """;
                command.Parameters.AddWithValue("@studentId", studentId);
                command.Parameters.AddWithValue("@year", cycle.Year);
                command.Parameters.AddWithValue("@term", cycle.Term);
                result.Present = Convert.ToInt32(command.ExecuteScalar());
            }
        }

        return result;
    }

    /// <summary>
    /// Looks up the start-date setting of the term after the given one, using the key prefix for
    /// that next cycle.
    /// </summary>
    private static string GetNextTermBeginning(AcademicCycle cycle)
    {
        var nextCycle = GetNextCycle(cycle);
        var value = DatabaseService.GetSetting(DatabaseService.GetTermSettingPrefix(nextCycle) + "StartDate", "");
        // An empty or unparseable setting yields "Not set"; a parsed value is reformatted as
        // year-month-day whatever form it was stored in.
        if (DateTime.TryParse(value, out var date))
        {
            return date.ToString("yyyy-MM-dd");
        }

        return "Not set";
    }

    /// <summary>
    /// First-Term is followed by Second-Term and Second-Term by Third-Term, both in the same year.
    /// Any other term value, including Third-Term, rolls over to First-Term of the following
    /// academic year.
    /// </summary>
    private static AcademicCycle GetNextCycle(AcademicCycle cycle)
    {
        if (string.Equals(cycle.Term, "First-Term", StringComparison.OrdinalIgnoreCase))
        {
            return new AcademicCycle(cycle.Year, "Second-Term");
        }

        if (string.Equals(cycle.Term, "Second-Term", StringComparison.OrdinalIgnoreCase))
        {
            return new AcademicCycle(cycle.Year, "Third-Term");
        }

        var currentStart = AcademicCalendar.GetAcademicYearStart(cycle.Year);
        // If the year's start cannot be worked out (a value of 0 or less), the same year string is
        // reused instead of advancing.
        var nextYear = currentStart > 0
            ? AcademicCalendar.FormatAcademicYear(currentStart + 1)
            : cycle.Year;

        return new AcademicCycle(nextYear, "First-Term");
    }

    /// <summary>
    /// Gives tied totals the same position and skips the places they use up: totals 90, 85, 85 and
    /// 70 get positions 1, 2, 2 and 4.
    /// </summary>
    private static void AssignPositions(List<BroadsheetStudent> students)
    {
        decimal? previousScore = null;
        var previousPosition = 0;
        var visiblePosition = 0;

        // The name tiebreak only fixes the order of the walk; it never separates equal totals.
        foreach (var student in students.OrderByDescending(row => row.TotalScore).ThenBy(row => row.StudentName))
        {
            visiblePosition++;
            // The first student, and each student whose total differs from the one before, takes
            // the running count as the new position.
            if (previousScore is null || student.TotalScore != previousScore.Value)
            {
                previousPosition = visiblePosition;
                previousScore = student.TotalScore;
            }

            student.Position = previousPosition;
        }
    }

    /// <summary>
    /// Whole numbers print without decimals and other values with at most two, so 80.00 gives "80",
    /// 67.5 gives "67.5" and 67.456 is rounded to "67.46".
    /// </summary>
    private static string FormatScore(decimal score)
    {
        return score % 1 == 0
            ? score.ToString("0")
            : score.ToString("0.##");
    }
}
