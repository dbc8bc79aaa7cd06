namespace CalneZa.View
{
    /// <summary>
    /// A list entry with its own row height; null takes the table's height.
    /// </summary>
    public interface ITableItem
    {
        double? Height { get; set; }
    }

    /// <summary>
    /// A list entry that names its template; null takes the entry's type name.
    /// </summary>
    public interface ITemplateItem
    {
        string TemplateName { get; }
    }

    /// <summary>
    /// A transition that a navigation view may be created with.
    /// </summary>
    public interface IAsyncDialogTransition
    {
    }
}
