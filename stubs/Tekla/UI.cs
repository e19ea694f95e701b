// Stand-in for Tekla Structures (Tekla.Structures.Model.UI and the namespaces ZenviNia only imports): the object selector, written for ZenviNia's calls.
using System.Collections;
using System.Collections.Generic;

namespace Tekla.Structures.Model.UI
{
    public class ModelObjectSelector
    {
        private readonly List<ModelObject> mSelected = new List<ModelObject>();

        // Selects the model objects of the list, replacing the earlier selection.
        public bool Select(ArrayList objects)
        {
            mSelected.Clear();
            foreach (object o in objects)
            {
                ModelObject mo = o as ModelObject;
                if (mo != null)
                    mSelected.Add(mo);
            }
            return true;
        }
        public ModelObjectEnumerator GetSelectedObjects()
        {
            return new ModelObjectEnumerator(new List<ModelObject>(mSelected));
        }
    }
}

// ZenviNia imports these namespaces but uses none of their types; each holds one marker so the imports resolve.
namespace Tekla.Structures.Model.Operations
{
    internal static class NamespaceMarker
    {
    }
}

namespace Tekla.Structures.Model.Templates
{
    internal static class NamespaceMarker
    {
    }
}

namespace Tekla.Structures.Drawing
{
    internal static class NamespaceMarker
    {
    }
}

namespace Tekla.Structures.Plugins
{
    internal static class NamespaceMarker
    {
    }
}
