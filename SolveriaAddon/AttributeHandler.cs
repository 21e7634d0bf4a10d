namespace Solveria.Addon.Element
{
    /// <summary>
    /// Handed to every element handler by the ElementHandler; no handler calls it yet.
    /// </summary>
    internal class AttributeHandler
    {
    }
}
