namespace cynotia.FileCopy.Models;

/// <summary>Ein gemerkter Quell- oder Zielpfad.</summary>
public class FavoritePath
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public bool IsSource { get; set; }
}
