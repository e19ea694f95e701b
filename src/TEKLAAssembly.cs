/*
 * Holds one assembly record for the Tekla side: the named constructor ties it to a single
 * TEKLAPart and gives it a fresh random uuid, while the Tekla assembly, IFC assembly and
 * identifier fields all start null.
 */
using System;

using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Geometry3d;

using ZenviNia.Ifc;
using ZenviNia.Structure;
using ZenviNia.Structure.TEKLA;

internal class TEKLAAssembly : StructObj
{
    internal Tekla.Structures.Model.Assembly TeklaAssembly = null;
    internal IfcElementAssembly IfcAssembly = null;
    internal TEKLAPart Part = null;
    internal Tekla.Structures.Identifier TeklaIdentifier = null;
    public TEKLAAssembly() : base() { }
    internal TEKLAAssembly(string name, TEKLAPart part) : base(0, name) { this.Part = part; this.uuid = Guid.NewGuid(); }
    internal bool IsValid() { return true; }
    public override string ToString()
    {
        return "Assembly: " + this.name + ": " + this.uuid.ToString();
    }
}
