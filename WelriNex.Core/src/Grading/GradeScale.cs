namespace WelriNex.Core.Grading;

public static class GradeScale
{
    /// <summary>
    /// Minimum score for each grade, descending. A grade applies when its own threshold is the
    /// first one the score clears.
    /// </summary>
    public static readonly IReadOnlyList<(Grade Grade, double MinScore)> Thresholds =
    [
        (Grade.SS, 98),
        (Grade.S, 92),
        (Grade.A, 85),
        (Grade.B, 75),
        (Grade.C, 60),
        (Grade.D, 40),
        (Grade.E, 0),
    ];

    public static Grade FromScore(double score, bool hasAlerts = false)
    {
        foreach (var (grade, min) in Thresholds)
        {
            // Fractional scores fall to the lower grade: 97.5 fails SS at 98 and returns S, even
            // though Range shows S as "92–97".
            if (score < min)
            {
                continue;
            }

            // A top score still comes down a grade if any component raised an alert — SS means
            // "as good as a new part", and a part with an alert isn't that.
            return grade == Grade.SS && hasAlerts ? Grade.S : grade;
        }
        // Only negative scores reach this line, since E's threshold of 0 catches every score from
        // 0 up inside the loop.
        return Grade.E;
    }

    /// <summary>
    /// The empty fallback covers only values outside the seven declared grades.
    /// </summary>
    public static string Label(this Grade grade) => grade switch
    {
        Grade.SS => "Igual ou acima de uma peça nova",
        Grade.S => "Excelente",
        Grade.A => "Bom",
        Grade.B => "Aceitável, com ajustes a fazer",
        Grade.C => "Abaixo do esperado",
        Grade.D => "Problema sério",
        Grade.E => "Defeito físico ou instável",
        _ => "",
    };

    /// <summary>The score range a grade covers, for a log line that explains the grade in plain numbers.</summary>
    public static string Range(this Grade grade) => grade switch
    {
        Grade.SS => "98+",
        Grade.S => "92–97",
        Grade.A => "85–91",
        Grade.B => "75–84",
        Grade.C => "60–74",
        Grade.D => "40–59",
        Grade.E => "< 40",
        _ => "",
    };
}
