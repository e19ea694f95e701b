/*
 * Plain container of seven public lists typed as object, one each for points, elements, supports,
 * loads, sections, materials and joints. Each list starts empty, and the class never fills or
 * reads them, so the code that uses it decides what each list holds.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Pipes;
using System.Security.Cryptography;

using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Collections;

using Karamba.Elements;
using Karamba.Geometry;
using Karamba.Supports;
using Karamba.Loads;
using Karamba.CrossSections;
using Karamba.Materials;
using Karamba.Energy;
using Karamba.Models;

using ZenviNia.Ifc;
using static ZenviNia.Structure.StructObj;

namespace ZenviNia.Structure
{
    public class ggKarambaModel
    {
        public List<object> mPoints = new List<object>();
        public List<object> mElements = new List<object>();
        public List<object> mSupports = new List<object>();
        public List<object> mLoads = new List<object>();
        public List<object> mSections = new List<object>();
        public List<object> mMaterials = new List<object>();
        public List<object> mJoints = new List<object>();
    }
}
