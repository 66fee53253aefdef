using Tempo.Engine;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tempo.Services;

/// <summary>
/// Portable workout file format. Double-clicking a .json file opens Tempo with that workout.
/// </summary>
public static class WorkoutFiles
{
    /// <summary>
    /// Serialized data is JSON regardless of suffix; Parse accepts the content of both .json and
    /// .tempo files.
    /// </summary>
    public const string Extension = ".json";

    /// <summary>Preferred share-file suffix; .json stays accepted.</summary>
    public const string Suffix = ".tempo";

    sealed class FileModel
    {
        public string App { get; set; } = "Tempo";
        /// <summary>
        /// Defaults are written into every exported file; readers rely only on the Workouts list,
        /// not on App or Version.
        /// </summary>
        public int Version { get; set; } = 2;
        public List<Workout> Workouts { get; set; }
    }

    /// <summary>
    /// Case-insensitive names and string enums let hand-edited or differently cased files still
    /// load.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(IEnumerable<Workout> workouts)
    {
        // Workouts are cloned so the caller's objects are not mutated by the stripping below.
        var list = workouts.Select(w =>
        {
            var c = w.Clone(newId: true); // device-local state stripped from shared files
            c.Favorite = false;
            c.LastUsed = null; // personal history never leaves the device
            // A cleared Template keeps an import from being treated as the built-in preset with
            // its "tpl_" identity.
            c.Template = "";   // imports are plain workouts
            return c;
        }).ToList();
        var model = new FileModel { Workouts = list };
        return JsonSerializer.Serialize(model, Options);
    }

    /// <summary>Parses a workout file — a Tempo file, a raw Workout JSON, or a bare array.</summary>
    public static List<Workout> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<Workout>();
        try
        {
            // A leading '[' means a bare array; leading whitespace is skipped first.
            var trimmed = json.TrimStart();
            if (trimmed.StartsWith('['))
                return Valid(JsonSerializer.Deserialize<List<Workout>>(json, Options));

            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return new List<Workout>();

            // A "workouts" property in any casing marks the wrapped file format; otherwise the
            // object is read as a single workout.
            foreach (var prop in doc.RootElement.EnumerateObject())
                if (string.Equals(prop.Name, "workouts", StringComparison.OrdinalIgnoreCase))
                    return Valid(JsonSerializer.Deserialize<FileModel>(json, Options)?.Workouts);

            var single = JsonSerializer.Deserialize<Workout>(json, Options); // raw Workout
            return single == null ? new List<Workout>() : Valid(new List<Workout> { single });
        }
        catch { return new List<Workout>(); }
    }

    /// <summary>
    /// Drops null entries and custom workouts without any work step; keeps at most 500 workouts.
    /// </summary>
    static List<Workout> Valid(List<Workout> list)
    {
        // Simple workouts are kept as they are; custom ones need at least one Work item. The 500
        // cap bounds oversized imports.
        if (list == null) return new List<Workout>();
        return list
            .Where(w => w != null && (w.Kind == WorkoutKind.Simple ||
                                      (w.Blocks != null && w.Blocks.Any(b => b != null && b.Items != null &&
                                          b.Items.Any(i => i != null && i.Kind == StepKind.Work)))))
            .Take(500)
            .ToList();
    }

    public static string SafeName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Control characters and invalid file-name characters become '_'; leading and trailing
        // spaces and dots are trimmed.
        var s = new string((name ?? "").Select(c => bad.Contains(c) || c < ' ' ? '_' : c).ToArray()).Trim(' ', '.');
        if (s.Length == 0) s = new string(L.T("DEFAULT_WORKOUT_NAME").Where(c => !bad.Contains(c)).ToArray()).Trim();
        if (s.Length == 0) s = "Tempo";
        // The result is cut to 60 characters, and the fallbacks above ensure it is never empty.
        return s.Length > 60 ? s[..60] : s;
    }
}
