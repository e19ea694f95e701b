/*
 * Models a structural axis as a plane with an id, name and axis type, read from a text definition.
 * Parse splits the text through StructObj.getFields, FromFields applies scale 1, and
 * FromFieldsScaled does the parsing. The Axis property returns a copy whose origin is in CAD
 * scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;

using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace ZenviNia.Structure
{
    public class StructAxis : StructObj, IStructAxis
    {
        internal Plane axisPlane = Plane.Unset;
        public STRUCTAXISTYPE mType;
        public Plane Axis { get { return new Plane(axisPlane.Origin * GGRhino.GGRhino.mScaleToCAD, axisPlane.XAxis, axisPlane.YAxis); } }
        public StructAxis(): base() 
        {
        }
        /// <summary>
        /// Sets id and name directly rather than through StructObj(int, string), so the name skips
        /// the substring replacements made there.
        /// </summary>
        internal StructAxis(int id, string name, STRUCTAXISTYPE type, Plane axisObj)
        {
            this.id = id;
            this.name = name;
            mType = type;
            axisPlane = axisObj;
        }
        internal static StructAxis Parse(string str)
        {
            return FromFields(getFields(str));
        }

        internal static StructAxis FromFields(List<string> fields)
        {
            return FromFieldsScaled(fields, 1);
        }
        internal static StructAxis FromFieldsScaled(List<string> fields, double scale)
        {
            // Null means getFields found no fields. The 13 fields are the sub-definition, ID, name
            // and type, then three numbers each for origin, X axis and Y axis.
            if ((fields == null) || (fields.Count < 13))
                return null;
            if (string.Compare(DefinitionFields.getSubDefFromName(fields[0]), ResourceStringLoader.Lookup(23689), true) != 0)
                return null;
            int arrIndex = 0;
            arrIndex++;
            // int.Parse, Enum.Parse and double.Parse throw on malformed text, so a bad field
            // raises an exception instead of returning null.
            int ID = int.Parse(fields[arrIndex]);    // unqiue ID
            arrIndex++;
            string name = fields[arrIndex];
            arrIndex++;
            STRUCTAXISTYPE type = (STRUCTAXISTYPE)Enum.Parse(typeof(STRUCTAXISTYPE), fields[arrIndex]);
            arrIndex++;
            // Only the origin is multiplied by scale; the direction vectors stay unscaled. With
            // scale 2, origin fields 1, 0, 3 give the point (2, 0, 6).
            Point3d pt = new Point3d(double.Parse(fields[arrIndex], ggBasic.ni) * scale, double.Parse(fields[arrIndex + 1], ggBasic.ni) * scale, double.Parse(fields[arrIndex + 2], ggBasic.ni) * scale);
            arrIndex += 3;
            Vector3d vx = new Vector3d(double.Parse(fields[arrIndex], ggBasic.ni), double.Parse(fields[arrIndex + 1], ggBasic.ni), double.Parse(fields[arrIndex + 2], ggBasic.ni));
            arrIndex += 3;
            Vector3d vy = new Vector3d(double.Parse(fields[arrIndex], ggBasic.ni), double.Parse(fields[arrIndex + 1], ggBasic.ni), double.Parse(fields[arrIndex + 2], ggBasic.ni));
            Plane axisPlane = new Plane(pt, vx, vy);
            return new StructAxis(ID, name, type, axisPlane);
        }
    }
}
