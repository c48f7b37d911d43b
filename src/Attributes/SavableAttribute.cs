using System;

namespace SymeBex.Extras.Attributes
{
    /// <summary>
    /// Marks a view model property whose value is written to the view model's settings each time it
    /// changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SavableAttribute : Attribute
    {
    }
}
