/*
 * Carries three Tekla-side records. TEKLAShape writes its Rhino breps, together with objects
 * already in the Rhino document, to a temporary .3dm file, then runs an insert-part macro in Tekla
 * that is given that file. TEKLAPhase holds a phase number, name and description, and its virtual
 * IsApplicable accepts every product unless overridden. TEKLAUserProperty keeps one typed value
 * and writes it to a part with the SetUserProperty overload that matches that type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Tekla.Structures.Model;
using Tekla.Structures.Geometry3d;

using Rhino.Geometry;

using ZenviNia.Ifc;
using ZenviNia.Structure;
using Tekla.Structures.Model.UI;
using TeklaMacroBuilder;

namespace ZenviNia.Structure.TEKLA
{
    public class TEKLAShape : StructObj
    {
        internal List<Rhino.Geometry.Brep> Breps = new List<Rhino.Geometry.Brep>();
        internal List<Guid> RhinoIds = new List<Guid>();
        public TEKLAShape() : base() { }
        public TEKLAShape(string name, List<Rhino.Geometry.Brep> breps, List<Guid> rhinoIds) : base()
        {
            this.name = name;
            this.Breps.AddRange(breps);
            this.RhinoIds.AddRange(rhinoIds);
        }
        internal void SendToTekla()
        {
            // The temp file is named after the shape, and any leftover file with that name is
            // removed first so the export writes to an empty path.
            string filename = Path.Combine(Path.GetTempPath(), this.name + ".3dm");
            if (File.Exists(filename))
                File.Delete(filename);
            // Clearing the selection first means the export picks up only the breps added here
            // plus the listed RhinoIds.
            Rhino.RhinoDoc.ActiveDoc.Objects.UnselectAll();
            List<Guid> ids = new List<Guid>();
            foreach (Rhino.Geometry.Brep b in this.Breps)
            {
                // Breps are added to the active document only for the export. Their new ids are
                // kept so they can be deleted afterwards, while the RhinoIds objects stay in the
                // document.
                Guid guid = Rhino.RhinoDoc.ActiveDoc.Objects.AddBrep(b);
                ids.Add(guid);
                Rhino.RhinoDoc.ActiveDoc.Objects.Select(guid);
            }
            foreach (Guid id in this.RhinoIds)
                Rhino.RhinoDoc.ActiveDoc.Objects.Select(id);
            // Export writes only the selected objects and leaves the active document as it is; the
            // path is quoted so that a temp path with spaces reaches it as a single argument.
            Rhino.RhinoApp.RunScript("_-Export \"" + filename + "\" _Enter", false);
            foreach (Guid id in ids)
                Rhino.RhinoDoc.ActiveDoc.Objects.Delete(id, true);

            // The macro opens the insert-part command, feeds it the exported file, and presses its
            // OK and modify buttons. The file is deleted only after Run returns, because the
            // command is given that path.
            new MacroBuilder()
                .Callback("acmdInsertPart", "", "acmdInsertPart")
                .FileSelection(new string[] { filename })
                .PushButton("okButton", "modeless_dialog")
                .PushButton("mbtModify", "modeless_dialog")
                .Run();
            File.Delete(filename);
        }
        public override string ToString()
        {
            return this.name;
        }
    }
    
    public class TEKLAPhase : StructObj
    {
        internal string Description = "";
        public TEKLAPhase() : base() { }
        internal TEKLAPhase(string name, int id, string description) : base(id, name) { this.Description = description; }
        public override string ToString()
        {
            return this.id + ": " + this.name + ": " + this.Description;
        }
        internal virtual bool IsApplicable(ZenviNia.Ifc.DatabaseIfc db, ZenviNia.Ifc.IfcProduct ifcProduct, ZenviNia.Ifc.IfcElement ifcElement)
        {
            return true;
        }
    }
    public class TEKLAUserProperty
    {
        internal string Name = "";
        enum PropertyValueType { Double, Integer, Text }
        /// <summary>
        /// type records which constructor ran and picks the value field read by ApplyTo and
        /// ToString; Text is the default, and it falls to the default branch in ApplyTo.
        /// </summary>
        PropertyValueType type = PropertyValueType.Text;
        double valueDouble;
        int valueInteger;
        string valueString = "";
        internal Guid ObjectId = Guid.Empty;
        internal TEKLAUserProperty(string name, double value)
        {
            this.Name = name;
            this.valueDouble = value;
            this.type = PropertyValueType.Double;
        }
        internal TEKLAUserProperty(string name, int value)
        {
            this.Name = name;
            this.valueInteger = value;
            this.type = PropertyValueType.Integer;
        }
        internal TEKLAUserProperty(string name, string value)
        {
            this.Name = name;
            this.valueString = value;
            this.type = PropertyValueType.Text;
        }
        internal bool ApplyTo(Part p)
        {
            switch (this.type)
            {
                case PropertyValueType.Double:
                    return p.SetUserProperty(this.Name, this.valueDouble);
                case PropertyValueType.Integer:
                    return p.SetUserProperty(this.Name, this.valueInteger);
                default:
                    return p.SetUserProperty(this.Name, this.valueString);
            }
        }
        public override string ToString()
        {
            // For example, a Double property named Width holding 12.5 prints as "Width = 12.5",
            // with the number in the current culture's format.
            return this.Name + " = " + (this.type == PropertyValueType.Double ? this.valueDouble.ToString() : (this.type == PropertyValueType.Integer ? this.valueInteger.ToString() : this.valueString));
        }
    }
}
