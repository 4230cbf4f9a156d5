namespace KeyFloat.Win.Services;

using System.Text.Json;

public sealed record Submission(
    string Kind,
    string Text,
    string Contact,
    string Context,
    string Language,
    DateTimeOffset SubmittedAt);

/// <summary>Keeps software requests and feedback on this computer, one JSON line per submission.</summary>
public sealed class SubmissionService
{
    private readonly string _directory;
    private readonly string _path;

    public SubmissionService()
    {
        _directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "KeyFloat"
        );
        _path = Path.Combine(_directory, "submissions.jsonl");
    }

    public void Save(string kind, string text, string contact, string context, string language)
    {
        var submission = new Submission(kind, text, contact, context, language, DateTimeOffset.UtcNow);
        Directory.CreateDirectory(_directory);
        File.AppendAllText(_path, JsonSerializer.Serialize(submission) + Environment.NewLine);
    }
}
