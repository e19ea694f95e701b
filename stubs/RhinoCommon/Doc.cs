// Stand-in for RhinoCommon (Rhino, Rhino.DocObjects): one active document with tolerances and an object table keyed by Guid, written for ZenviNia's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        private static readonly RhinoDoc sActiveDoc = new RhinoDoc();
        private RhinoDoc()
        {
            Objects = new ObjectTable();
            ModelAbsoluteTolerance = 0.001;
            ModelAngleToleranceRadians = Math.PI / 180.0;
            ModelUnitSystem = UnitSystem.Meters;
        }
        public static RhinoDoc ActiveDoc => sActiveDoc;
        public ObjectTable Objects { get; private set; }
        public double ModelAbsoluteTolerance { get; set; }
        public double ModelAngleToleranceRadians { get; set; }
        public UnitSystem ModelUnitSystem { get; set; }
        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes();
    }

    public static class RhinoApp
    {
        public static string LastCommand { get; private set; }
        public static bool RunScript(string script, bool echo)
        {
            LastCommand = script;
            if (echo)
                WriteLine(script);
            return true;
        }
        public static void WriteLine(string message) => Console.WriteLine(message);
    }
}

namespace Rhino.DocObjects
{
    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1,
        ColorFromMaterial = 2,
        ColorFromParent = 3
    }

    public class ObjectAttributes
    {
        public ObjectAttributes()
        {
            Name = "";
            ColorSource = ObjectColorSource.ColorFromLayer;
            ObjectColor = Color.Black;
        }
        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; }
        internal Dictionary<string, string> mUserStrings = new Dictionary<string, string>();
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            if (value == null)
                mUserStrings.Remove(key);
            else
                mUserStrings[key] = value;
            return true;
        }
        internal ObjectAttributes Duplicate()
        {
            ObjectAttributes copy = (ObjectAttributes)MemberwiseClone();
            copy.mUserStrings = new Dictionary<string, string>(mUserStrings);
            return copy;
        }
    }

    public class RhinoObject
    {
        internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Id = id;
            Geometry = geometry;
            Attributes = attributes;
        }
        public Guid Id { get; private set; }
        public GeometryBase Geometry { get; private set; }
        public ObjectAttributes Attributes { get; private set; }
        public bool IsHidden => false;
        internal bool mSelected;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly Dictionary<Guid, RhinoObject> mObjects = new Dictionary<Guid, RhinoObject>();
        internal ObjectTable() { }
        public int Count => mObjects.Count;
        private Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid)
                return Guid.Empty;
            Guid id = Guid.NewGuid();
            mObjects[id] = new RhinoObject(id, geometry, attributes == null ? new ObjectAttributes() : attributes.Duplicate());
            return id;
        }
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => curve == null ? Guid.Empty : Add(curve.DuplicateCurve(), attributes);
        public Guid AddBrep(Brep brep) => AddBrep(brep, null);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => brep == null ? Guid.Empty : Add(brep.DuplicateBrep(), attributes);
        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes) => dot == null ? Guid.Empty : Add(new TextDot(dot.Text, dot.Point), attributes);
        public bool Delete(Guid objectId, bool quiet) => mObjects.Remove(objectId);
        public RhinoObject Find(Guid objectId)
        {
            RhinoObject found;
            return mObjects.TryGetValue(objectId, out found) ? found : null;
        }
        public bool Select(Guid objectId)
        {
            RhinoObject found = Find(objectId);
            if (found == null)
                return false;
            found.mSelected = true;
            return true;
        }
        public int UnselectAll()
        {
            int count = 0;
            foreach (RhinoObject o in mObjects.Values)
            {
                if (o.mSelected)
                    count++;
                o.mSelected = false;
            }
            return count;
        }
        public IEnumerator<RhinoObject> GetEnumerator() => mObjects.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Display
{
    public class DisplayMaterial
    {
    }
}
