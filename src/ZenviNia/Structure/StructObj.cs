/*
 * Abstract base for structural objects. It holds identity (id, name, group, status), display and
 * IFC type data, and the guid of the Rhino object drawn for it. Derived types either build from
 * values or copy another object, and they get their parse input from getFields. deleteObj,
 * isVisible and getObjectLabel each look the object up by uuid in the active document. genName and
 * genNamePref are virtual and return empty strings here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Security.Permissions;
using System.Runtime.Serialization;
using System.Drawing;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Collections;

using ZenviNia.Ifc;
using static ZenviNia.Structure.StructObj;

namespace ZenviNia.Structure
{
    public abstract class StructObj : IStructObj, ISerializable, IDisposable
    {
        public enum STATUS : int
        {
            ACTIVE = 0, EXTERNAL = 1
        }        
        public class StructAtts
        {
            public bool mDummy = false;
            public string Name{get{ return mName;}set{ mName = value;}}
            public Guid mGlobalID = Guid.Empty;
            internal Color mColor = Color.Empty;
            private string mName = "";
            public int mGroup = 1 ;
            public int mLowID = 1;
            public StructAtts()
            {
            }
            /// <summary>
            /// Copies every field except mGlobalID, which stays Guid.Empty in the copy.
            /// </summary>
            public StructAtts(StructAtts atts)
            {
                mColor = atts.mColor ;
                mName = atts.mName ;
                mGroup = atts.mGroup ;
                mLowID = atts.mLowID ;
                mDummy = atts.mDummy ;
            }
            public StructAtts(int lowID, string name, int group, Color col, bool dummy)
            {
                mLowID = lowID ;
                mName = name ;
                mGroup = group ;
                mColor = col ;
                mDummy = dummy ;
            }
        }
        internal int groupId = 1 ;
        private STATUS mStatus = STATUS.ACTIVE ;
        internal int id = 0;
        internal string name = "" ;
        internal string tagText = "";
        internal string remark = "" ;
        public int ID { get { return id; } set { id = value; } }
        public string Name { get { return name; } set { name = value; } }
        internal Color color = Color.Empty ;
        internal ZenviNia.Ifc.IfcMemberType memberType = null;
        internal ZenviNia.Ifc.IfcBeamType beamType = null;
        internal ZenviNia.Ifc.IfcColumnType columnType = null;
        internal Guid uuid = Guid.Empty;
        internal Guid altUuid = Guid.Empty ;
        internal bool dummy = false;
        /// <summary>
        /// Captures whichever model is active when the object is constructed; a later change of the
        /// active model does not update this field.
        /// </summary>
        internal StructureModel structureModel = StructureModel.msmActive;
        public Guid Uuid { get { return uuid; } set { uuid = value; } }
        public bool Dummy { get { return dummy; } set { dummy = value; } }
        public Color Color { get { return color; } set { color = value; } }
        public int GroupID { get { return groupId; } set { groupId = value; } }
        public STATUS Status { get { return mStatus; } set { mStatus = value; } }
        /// <summary>
        /// Copies only id, name, uuid and dummy. Remark, tag, colour, status, group and alternate
        /// uuid keep their defaults, unlike in the StructObj copy constructor below.
        /// </summary>
        protected StructObj(IStructObj structObj)
        {
            id = structObj.ID;
            name = structObj.Name;
            uuid = structObj.Uuid;
            dummy = structObj.Dummy;
        }
        /// <summary>
        /// Copies the identity, display and status fields but not the IFC member, beam or column
        /// types, which stay null.
        /// </summary>
        protected StructObj(StructObj structObj)
        {
            id = structObj.id;
            name = structObj.name;
            uuid = structObj.uuid;
            dummy = structObj.dummy;
            remark = structObj.remark;
            tagText = structObj.tagText ;
            color = structObj.color;
            Status = structObj.Status;
            groupId = structObj.groupId;
            altUuid = structObj.altUuid;
        }
        protected StructObj()
        {
            uuid = Guid.Empty;
        }
        protected StructObj(int ID, string name)
        {
            uuid = Guid.Empty;
            id = ID;
            // Two looked-up substrings are each replaced by the same third one, and the second
            // pass runs on the result of the first. A null name throws.
            this.name = name.Replace(ResourceStringLoader.Lookup(23701), ResourceStringLoader.Lookup(24441));
            this.name = this.name.Replace(ResourceStringLoader.Lookup(24510), ResourceStringLoader.Lookup(24441));
        }
        protected StructObj(int ID)
        {
            uuid = Guid.Empty;
            id = ID;
        }
        protected StructObj(int ID, string name, Color color)
            : this(ID, name)
        {
            this.color = color;
        }

        public StructObj(SerializationInfo info, StreamingContext context)
        {

        }
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }
        public static List<string> getFields(string strDef)
        {
            List<string> fields = DefinitionFields.fieldsFromDefMsg(strDef);
            // Returns null rather than an empty list, so callers must check; FromFieldsScaled
            // treats null as no match.
            if (fields.Count < 1)
                return null;
            return fields;
        }
        protected virtual void initFromFields(List<string> fields)
        {
        }
        /// <summary>
        /// The flag is ignored here, and the call goes to deleteObj(), which overrides may extend.
        /// </summary>
        public virtual bool deleteObj(bool removeHigher)
        {
            return deleteObj();
        }

        #region IDisposable Members
        public void Dispose()
        {
        }
        #endregion
        public virtual bool deleteObj()
        {
            // With no active document there is nothing to delete, so the method reports success.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
                return doc.Objects.Delete(uuid, true);
            return true ;
        }
        public virtual string genName()
        {
            return "";
        }
        public virtual string genNamePref()
        {
            return "";
        }
        internal bool isVisible()
        {
            RhinoObject ro = RhinoDoc.ActiveDoc.Objects.Find(uuid);
            if (ro != null)
                return !ro.IsHidden;
            return false;
        }
        internal string getObjectLabel()
        {
            // Defaults to a looked-up string. It is replaced by the object's own colour only when
            // the colour source is the object itself.
            string col = ResourceStringLoader.Lookup(24508) ;
            RhinoObject ro = RhinoDoc.ActiveDoc.Objects.Find(uuid);
            if (ro != null)
            {
                if (ro.Attributes.ColorSource == ObjectColorSource.ColorFromObject)
                    col = ggBasic.colorString(ro.Attributes.ObjectColor);
                string cName = ro.Attributes.Name;
                // Side effect: a non-empty Rhino name that differs from genName(), ignoring case,
                // becomes this object's name.
                if ((cName != "") && (string.Compare(cName, genName(), true) != 0))
                    name = cName;
            }
            return col;
        }
        internal void setAttributes(ObjectAttributes attr)
        {
            // The base genName() returns an empty string, so without an override the Rhino object
            // gets an empty name.
            attr.Name = genName();
        }
        internal static string typeKeyword = ResourceStringLoader.Lookup(24132);
        internal static double parseScaledDouble(string str)
        {
            // Text without the looked-up suffix parses as a plain number. Otherwise the last
            // character is dropped, the rest is parsed and the result is multiplied by −0.001, so
            // 250 plus the suffix gives −0.25.
            if (!str.EndsWith(ResourceStringLoader.Lookup(24145)))
                return double.Parse(str, ggBasic.ni);
            return -0.001d * double.Parse(str.Substring(0, str.Length - 1), ggBasic.ni);
        }
    }
}
