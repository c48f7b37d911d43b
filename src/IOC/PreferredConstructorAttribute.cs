using System;

namespace SymeBex.Extras.IOC
{
    /// <summary>
    /// Marks the constructor that a container uses to create a class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public class PreferredConstructorAttribute : Attribute
    {
    }
}
