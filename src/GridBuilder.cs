/*
 * Converts the stored grid data into a Tekla Grid object. Coordinate and extension values are
 * multiplied by 1000, coordinates and labels are each joined into semicolon-terminated strings,
 * and color, magnetism and name are copied across. The grid is returned without being inserted
 * into the model.
 */
using ZenviNia.Structure.Props;

internal class GridBuilder : ZenviNia.Structure.StructObj
{
    private System.Collections.Generic.List<string> LabelsX = new System.Collections.Generic.List<string>(), LabelsY = new System.Collections.Generic.List<string>(), LabelsZ = new System.Collections.Generic.List<string>();
    internal Rhino.Geometry.Vector3d ExtensionLeft = new Rhino.Geometry.Vector3d(), ExtensionRight = new Rhino.Geometry.Vector3d();
    internal System.Collections.Generic.List<double> CoordinatesX = new System.Collections.Generic.List<double>(), CoordinatesY = new System.Collections.Generic.List<double>(), CoordinatesZ = new System.Collections.Generic.List<double>();
    internal bool IsMagnetic = false;
    /// <summary>
    /// Constructor
    /// </summary>
    public GridBuilder() { }
    internal GridBuilder(string n, System.Drawing.Color c, System.Collections.Generic.List<double> x, System.Collections.Generic.List<double> y, System.Collections.Generic.List<double> z, ZenviNia.Structure.Props.StructPropSec pr, Rhino.Geometry.Vector3d v, Tekla.Structures.Model.NumberingSeries num1, Tekla.Structures.Model.NumberingSeries num2, System.Collections.Generic.List<Rhino.Geometry.Plane> axes) { }
    
    internal Tekla.Structures.Model.Grid BuildGrid(Tekla.Structures.Model.Model m)
    {
        Tekla.Structures.Model.Grid g = new Tekla.Structures.Model.Grid();
        // An empty color is skipped, so the new grid keeps its own default color.
        if (!color.IsEmpty)
            g.Color = color.ToArgb();

        string s = "";
        // Each value is scaled and then followed by ';', so the list {0, 6} becomes 0 and 6000
        // with two separators, including a trailing one. An empty list yields an empty string.
        for (int i = 0; i < CoordinatesX.Count; i++)
            s += (CoordinatesX[i] * 1000).ToString(ZenviNia.ggBasic.ni) + ";";
        g.CoordinateX = s;
        s = "";
        for (int i = 0; i < CoordinatesY.Count; i++)
            s += (CoordinatesY[i] * 1000).ToString(ZenviNia.ggBasic.ni) + ";";
        g.CoordinateY = s;
        s = "";
        for (int i = 0; i < CoordinatesZ.Count; i++)
            s += (CoordinatesZ[i] * 1000).ToString(ZenviNia.ggBasic.ni) + ";";
        g.CoordinateZ = s;

        // Each extension vector is sent component by component, with the same 1000 scale as the
        // coordinates.
        g.ExtensionLeftX = ExtensionLeft.X * 1000;
        g.ExtensionLeftY = ExtensionLeft.Y * 1000;
        g.ExtensionLeftZ = ExtensionLeft.Z * 1000;
        g.ExtensionRightX = ExtensionRight.X * 1000;
        g.ExtensionRightY = ExtensionRight.Y * 1000;
        g.ExtensionRightZ = ExtensionRight.Z * 1000;
        g.IsMagnetic = IsMagnetic;

        s = "";
        // Labels are joined as they are, with one ';' after each and no scaling or formatting.
        for (int i = 0; i < LabelsX.Count; i++)
            s += LabelsX[i] + ";";
        g.LabelX = s;
        s = "";
        for (int i = 0; i < LabelsY.Count; i++)
            s += "" + LabelsY[i] + ";";
        g.LabelY = s;
        s = "";
        for (int i = 0; i < LabelsZ.Count; i++)
            s += LabelsZ[i] + ";";

        g.LabelZ = s;
        g.Name = name;
        return g;
    }
}
