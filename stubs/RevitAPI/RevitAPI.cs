// Stand-in for Autodesk Revit's API (RevitAPI.dll): not Revit, only the members that MeldeRex
// calls, so the add-in builds and runs outside Revit. Inside Revit the real assembly is used.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Elements handed to a command; the stand-in host always passes an empty set.</summary>
    public class ElementSet
    {
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly
    }

    /// <summary>How the host runs a command's transactions.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }

        public TransactionMode Mode { get; }
    }
}
