namespace DalriNex.MiveRen.Dependancies;

/// <summary>
/// Renders a named template, in a language, to the HTML of an e-mail body.
/// </summary>
public interface ITemplateManager
{
    enum TemplateType
    {
        MARKDOWN
    }

    Task<string> RenderToStringAsync(string name, string language, TemplateType type, Dictionary<string, dynamic> parameters);
}
