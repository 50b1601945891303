namespace IV_Play.Data.Models;

/// <summary>
/// A biosset element of a machine; Machine.biosset is parsed but nothing reads its attributes.
/// </summary>
public class BiosSet
{
}
