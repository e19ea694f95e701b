/*
 * Round-trip tests that build small IFC databases in memory, write each to a temporary STEP,
 * ifcXML or JSON file chosen by extension, and read it back. WriteAndRead returns the reread
 * database and also the raw file text. Each test can therefore check the written form and the
 * reread entities separately: STEP fields through Fields, XML attributes, and JSON links. The STEP
 * and XML tests cover predefined type enums per release. A value the release lacks is written as $
 * or NOTDEFINED, or left out, and reads back as NOTDEFINED.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Rhino.Geometry;
using Xunit;
using ZenviNia.Ifc;
using ZenviNia.STEP;
using ProxyType = ZenviNia.Ifc.IfcBuildingElementProxyTypeEnum;
using PartType = ZenviNia.Ifc.IfcBuildingElementPartTypeEnum;

namespace ZenviNia.Tests
{
    public class EntityRoundTripTests
    {
        /// <summary>
        /// The Guid gives each call its own file name. The text is captured before reading, and the
        /// finally block deletes the file even when an assertion inside fails.
        /// </summary>
        private static DatabaseIfc WriteAndRead(DatabaseIfc db, string extension, out string text)
        {
            string path = Path.Combine(Path.GetTempPath(), "zenvinia-" + Guid.NewGuid().ToString("N") + extension);
            try
            {
                // WriteFile reports success as a bool, so a failed write stops the test here
                // rather than at a missing file.
                Assert.True(db.WriteFile(path));
                text = File.ReadAllText(path);
                return DatabaseIfc.ReadFile(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        // The attribute fields of an entity's STEP record.
        private static List<string> Fields(string text, BaseClassIfc entity)
        {
            // Multiline makes ^ and $ match per line, and \r? allows CRLF endings, since $ matches
            // only before \n. The greedy group takes everything up to the record's final ");", so
            // nested lists stay inside it. For example, "#12=IFCX('a',$,.ELEMENT.);" captures
            // "'a',$,.ELEMENT.".
            Match record = Regex.Match(text, "^#" + entity.StepId + "=[A-Z]+\\((.*)\\);\r?$", RegexOptions.Multiline);
            Assert.True(record.Success);
            // The capture is wrapped in parentheses again so SplitList sees one list and splits
            // only its top-level fields.
            return ParserSTEP.SplitList("(" + record.Groups[1].Value + ")");
        }

        /// <summary>
        /// PredefinedType is set after construction through the setter, which is where a value
        /// outside the database's release turns into NOTDEFINED (see the APRON and IFC2x3 cases).
        /// </summary>
        private static IfcBuildingElementProxy Proxy(IfcBuilding host, ProxyType type)
        {
            return new IfcBuildingElementProxy(host, null, null) { PredefinedType = type };
        }

        [Fact]
        public void StepIfc4WritesPredefinedTypesAndReadsThemBack()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            IfcBuilding building = new IfcBuilding(db, "Building");
            IfcBuildingElementProxy proxy = Proxy(building, ProxyType.PROVISIONFORVOID);
            // NOTDEFINED is not written as a value: its field comes out as $.
            IfcBuildingElementProxy undefined = Proxy(building, ProxyType.NOTDEFINED);
            IfcBuildingElementPart part = new IfcBuildingElementPart(building, null, null) { PredefinedType = PartType.PRECASTPANEL };
            // APRON came with IFC4X3, so an IFC4 database keeps NOTDEFINED.
            IfcBuildingElementPart later = new IfcBuildingElementPart(building, null, null) { PredefinedType = PartType.APRON };
            IfcBuildingElementPartType type = new IfcBuildingElementPartType(db, "Type", PartType.INSULATION);
            // The setter drops the value at assignment, before anything is written.
            Assert.Equal(PartType.NOTDEFINED, later.PredefinedType);

            DatabaseIfc read = WriteAndRead(db, ".ifc", out string text);

            Assert.Equal(".PROVISIONFORVOID.", Fields(text, proxy).Last());
            Assert.Equal("$", Fields(text, undefined).Last());
            // Nine fields here against eight for the same entity under IFC2x3: only the IFC4
            // record carries the trailing predefined type.
            Assert.Equal(9, Fields(text, part).Count);
            Assert.Equal(".PRECASTPANEL.", Fields(text, part).Last());
            Assert.Equal("$", Fields(text, later).Last());
            Assert.Equal(".INSULATION.", Fields(text, type).Last());
            // Lookups by StepId rely on the reread database keeping the ids that were written.
            Assert.Equal(ProxyType.PROVISIONFORVOID, Assert.IsType<IfcBuildingElementProxy>(read[proxy.StepId]).PredefinedType);
            Assert.Equal(PartType.PRECASTPANEL, Assert.IsType<IfcBuildingElementPart>(read[part.StepId]).PredefinedType);
            Assert.Equal(PartType.INSULATION, Assert.IsType<IfcBuildingElementPartType>(read[type.StepId]).PredefinedType);
        }

        [Fact]
        public void StepIfc2x3WritesOnlyWhatTheReleaseHas()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC2x3);
            IfcBuilding building = new IfcBuilding(db, "Building");
            IfcBuildingElementProxy element = Proxy(building, ProxyType.ELEMENT);
            IfcBuildingElementProxy userDefined = Proxy(building, ProxyType.USERDEFINED);
            IfcBuildingElementPart part = new IfcBuildingElementPart(building, null, null) { PredefinedType = PartType.PRECASTPANEL };
            IfcBuildingElementPartType type = new IfcBuildingElementPartType(db, "Type", PartType.INSULATION);
            // PRECASTPANEL is not taken under IFC2x3, so the part is NOTDEFINED before writing.
            Assert.Equal(PartType.NOTDEFINED, part.PredefinedType);

            DatabaseIfc read = WriteAndRead(db, ".ifc", out string text);

            Assert.Equal(".ELEMENT.", Fields(text, element).Last());
            // USERDEFINED is written as $ here and reads back as NOTDEFINED.
            Assert.Equal("$", Fields(text, userDefined).Last());
            Assert.Equal(8, Fields(text, part).Count);
            // The type entity writes .NOTDEFINED. explicitly, unlike the proxies, which write $.
            Assert.Equal(".NOTDEFINED.", Fields(text, type).Last());
            Assert.Equal(ProxyType.ELEMENT, Assert.IsType<IfcBuildingElementProxy>(read[element.StepId]).PredefinedType);
            Assert.Equal(ProxyType.NOTDEFINED, Assert.IsType<IfcBuildingElementProxy>(read[userDefined.StepId]).PredefinedType);
        }

        /// <summary>
        /// IFC4 spells the attribute predefinedType and IFC2x3 PredefinedType, both with lowercase
        /// values. A null attribute means nothing is written, and NOTDEFINED is expected on
        /// reading.
        /// </summary>
        [Theory]
        [InlineData(ReleaseVersion.IFC4, ProxyType.PROVISIONFORVOID, "predefinedType", "provisionforvoid")]
        [InlineData(ReleaseVersion.IFC2x3, ProxyType.PARTIAL, "PredefinedType", "partial")]
        [InlineData(ReleaseVersion.IFC2x3, ProxyType.USERDEFINED, null, null)]
        public void XmlWritesProxyPredefinedTypeAndReadsItBack(ReleaseVersion release, ProxyType value, string attribute, string written)
        {
            DatabaseIfc db = new DatabaseIfc(true, release);
            Proxy(new IfcBuilding(db, "Building"), value);

            DatabaseIfc read = WriteAndRead(db, ".ifcxml", out string text);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text);
            XmlElement element = (XmlElement)doc.GetElementsByTagName("IfcBuildingElementProxy")[0];
            // The case-insensitive match counts either spelling, so the test catches a missing
            // attribute and a doubled one alike.
            Assert.Equal(attribute == null ? 0 : 1, element.Attributes.Cast<XmlAttribute>().Count(a => string.Compare(a.Name, "PredefinedType", true) == 0));
            if (attribute != null)
                Assert.Equal(written, element.GetAttribute(attribute));
            Assert.Equal(attribute == null ? ProxyType.NOTDEFINED : value, read.Entities.OfType<IfcBuildingElementProxy>().Single().PredefinedType);
        }

        [Fact]
        public void JsonCarriesLayerAndStyleOfRepresentationItem()
        {
            DatabaseIfc db = new DatabaseIfc(true, ReleaseVersion.IFC4);
            // The layer is written before the item (the item refers to it), the style inside the item.
            IfcPresentationLayerAssignment layer = new IfcPresentationLayerAssignment(db, "Layer");
            IfcCartesianPoint point = new IfcCartesianPoint(db, new Point3d(1, 2, 3), null);
            layer.AssignedItems.Add(point);
            // The styled item is not kept. Its constructor attaches it to the point, and that link
            // is what the reread point exposes as StyledByItem.
            new IfcStyledItem(point, new List<BaseClassIfc>()) { Name = "Style" };

            DatabaseIfc read = WriteAndRead(db, ".ifcjson", out string text);

            // The point is chosen by location within 1e-9, not by type alone, so other cartesian
            // points in the reread database do not break Single.
            IfcCartesianPoint readPoint = read.Entities.OfType<IfcCartesianPoint>().Single(p => p.Location.DistanceTo(new Point3d(1, 2, 3)) < 1e-9);
            Assert.Equal("Layer", readPoint.LayerAssignment.Name);
            // Both directions of each link are checked: layer to item and item to layer, style to
            // item and item to style.
            Assert.Contains(readPoint, readPoint.LayerAssignment.AssignedItems);
            Assert.Equal("Style", readPoint.StyledByItem.Name);
            Assert.Same(readPoint, readPoint.StyledByItem.Item);
        }
    }
}
