using System;

namespace BelmeZa
{
    /// <summary>
    /// Marks a class as one of the game's managers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class AllalorManagerAttribute : Attribute
    {
    }
}
