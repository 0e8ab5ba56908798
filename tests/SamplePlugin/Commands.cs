using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SamplePlugin
{
    // Sorted by full name the abstract and the internal class come first; neither may be picked.
    public abstract class AAbstractCommand : IExternalCommand
    {
        public abstract Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    internal class AInternalCommand : WallCommand
    {
    }

    public class WallCommand : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) => Result.Succeeded;
    }

    public class ZoneCommand : WallCommand
    {
    }
}
