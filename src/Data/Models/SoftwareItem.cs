namespace IV_Play.Data.Models;

/// <summary>
/// A software element of a software list file; it maps the same fields as SoftlistIndexItem.
/// </summary>
public class SoftwareItem : SoftlistIndexItem
{
}
