using System.Text.RegularExpressions;
using Markdig;

namespace DalriNex.MiveRen.Dependancies;

/// <summary>
/// Reads Templates/{name}.{language}.md beside the program, fills each {{Parameter}} placeholder
/// (one with no parameter becomes empty) and renders the Markdown to HTML.
/// </summary>
public partial class MarkdownTemplateManager : ITemplateManager
{
    public async Task<string> RenderToStringAsync(string name, string language, ITemplateManager.TemplateType type, Dictionary<string, dynamic> parameters)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Templates", $"{name}.{language}.md");
        string markdown = await File.ReadAllTextAsync(path);

        string filled = PlaceholderRegex().Replace(markdown,
            m => parameters.TryGetValue(m.Groups[1].Value, out var value) ? Convert.ToString((object)value) : "");

        return Markdown.ToHtml(filled);
    }

    [GeneratedRegex(@"\{\{(\w+)\}\}")]
    private static partial Regex PlaceholderRegex();
}
