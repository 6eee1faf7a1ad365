namespace Zallator.Core.Manifest;

public sealed class NewsItem
{
    public string? Id { get; set; }
    public string? Date { get; set; }
    public string? Tag { get; set; }
    /// <summary>
    /// Title is the only non-null field; Date stays unparsed text.
    /// </summary>
    public string Title { get; set; } = "";
    public string? Text { get; set; }
    public string? Image { get; set; }
    public string? Url { get; set; }
}
