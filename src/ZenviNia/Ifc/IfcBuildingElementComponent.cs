/*
 * Marks an abstract built-element base as deleted in IFC4, with only a compiler warning.
 */
using System;
namespace ZenviNia.Ifc
{
    [Obsolete("DELETED IFC4", false)]
    public abstract class IfcBuildingElementComponent : IfcBuiltElement
    {
        protected IfcBuildingElementComponent() : base() { }
    }
}
