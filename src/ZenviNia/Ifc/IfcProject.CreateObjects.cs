/*
 * Turns the structural elements of an IFC project into Tekla model parts. CreateObjects walks the
 * elements collected by projectElements and asks findMaterialProfile for each element's profile
 * and usage. Within one call, it builds or reuses one section for each combination of profile,
 * material, part type and cardinal point, then hands a scaled axis line to a TEKLABeam to create
 * the part. New sections are registered in the active structure model's property collection, and
 * the model's static counters give the totals reported at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino.Geometry;

using ZenviNia.Structure;
using ZenviNia.Structure.Props;
using ZenviNia.Structure.TEKLA;

namespace ZenviNia.Ifc
{
    public partial class IfcProject
    {
        /// <summary>
        /// For the part kinds asked, each beam, column and member of the project becomes a part
        /// of the options' Tekla model through a TEKLABeam: its axis in metres, the profile and
        /// material of its material profile (the profile renamed by the mapping where the mapping
        /// has that name), its cardinal point, orientation and GUID. Elements without an axis (as
        /// those shorter than the tolerance) or a profile are counted as filtered and left out.
        /// </summary>
        public void CreateObjects(PartKinds kinds, TEKLAPart.GenerateOptions options)
        {
            Dictionary<string, StructPropSec> sections = new Dictionary<string, StructPropSec>();
            // The static counters are snapshotted here, so the differences printed at the end
            // count only this call's parts and filtered elements.
            int created = StructureModel.sCountModelEntities, filtered = StructureModel.sCountFilteredComponents;
            foreach (IfcBuiltElement element in projectElements())
            {
                // Anything that passes the filter below and is not a column stays a BEAM, so
                // members are created with the beam type too.
                TEKLABeam.TeklaType type = TEKLABeam.TeklaType.BEAM;
                if (element is IfcColumn)
                {
                    if ((kinds & PartKinds.Columns) == 0)
                        continue;
                    type = TEKLABeam.TeklaType.COLUMN;
                }
                else if (!(element is IfcBeam && (kinds & PartKinds.Beams) != 0) && !(element is IfcMember && (kinds & PartKinds.Members) != 0))
                    continue;
                IfcStructuralMember.AnalysisLineResult axis = element.GetAnalysisLine(mDatabase.Tolerance);
                IfcMaterialProfileSetUsage usage;
                IfcMaterialProfile materialProfile = findMaterialProfile(element, out usage);
                // An empty string stands for a missing profile, so a profile with an empty name is
                // filtered below just like an element with no profile.
                string profile = materialProfile == null || materialProfile.Profile == null ? "" : materialProfile.Profile.Name;
                if (axis == null || !axis.Line.IsValid || string.IsNullOrEmpty(profile))
                {
                    ggBasic.printMessage("No axis or profile for " + element.Name + " : " + element.GlobalId);
                    StructureModel.sCountFilteredComponents++;
                    continue;
                }
                string material = materialProfile.Material == null ? "" : materialProfile.Material.Name, mapped;
                if (options.mMapping != null && options.mMapping.TryGetValue(profile, out mapped))
                    profile = mapped;
                IfcCardinalPointReference cardinal = usage == null ? IfcCardinalPointReference.DEFAULT : usage.CardinalPoint;
                // A column with the same profile as a beam gets its own section, because the type
                // is part of the key. The mapped profile name is used, so two source profiles
                // mapped to one name share a section.
                string key = profile + "|" + material + "|" + type + "|" + cardinal;
                StructPropSec ps;
                if (!sections.TryGetValue(key, out ps))
                {
                    sections[key] = ps = new TeklaProfile(profile, material, "", "", type, TEKLAPart.CastUnitTypeEnum.CAST_IN_PLACE, cardinal);
                    // Each new section is added to the active model once per key in this call.
                    // Reused sections are not added again.
                    ps.mGuid = StructureModel.msmActive.mStructProps.getHashGuid(1);
                    StructureModel.msmActive.mStructProps.Add(ps);
                }
                double scale = mDatabase.ScaleSI;
                // Both end points are multiplied by the same factor, so the direction is kept and
                // only the length scales.
                Line line = new Line(axis.Line.From * scale, axis.Line.To * scale);
                // Elements without a placement pass Vector3d.Unset instead of a Y axis.
                Vector3d orientation = element.ObjectPlacement == null ? Vector3d.Unset : element.ObjectPlacement.GlobalPlane().YAxis;
                new TEKLABeam(element.Guid, element.Name, line, ps, orientation, null, null, null).CreateModelPart(options);
            }
            ggBasic.printMessage((StructureModel.sCountModelEntities - created) + " parts created, " + (StructureModel.sCountFilteredComponents - filtered) + " filtered");
        }

        // The elements contained in the spatial structure that the project aggregates.
        private List<IfcBuiltElement> projectElements()
        {
            List<IfcBuiltElement> elements = new List<IfcBuiltElement>();
            // The walk is breadth-first from the project itself, following each IfcRelAggregates
            // decomposition.
            Queue<IfcObjectDefinition> open = new Queue<IfcObjectDefinition>();
            open.Enqueue(this);
            while (open.Count > 0)
            {
                IfcObjectDefinition definition = open.Dequeue();
                foreach (IfcRelAggregates aggregates in definition.mIsDecomposedBy)
                {
                    foreach (IfcObjectDefinition part in aggregates.mRelatedObjects)
                        open.Enqueue(part);
                }
                IfcSpatialStructureElement spatial = definition as IfcSpatialStructureElement;
                if (spatial != null)
                    elements.AddRange(spatial.mContainsElements.SelectMany(x => x.mRelatedElements).OfType<IfcBuiltElement>());
            }
            return elements;
        }

        // The first material profile of the element's profile set usage, else of its type.
        private static IfcMaterialProfile findMaterialProfile(IfcBuiltElement element, out IfcMaterialProfileSetUsage usage)
        {
            // Only the first material association that is a profile set usage counts. When there
            // is none, usage stays null and the caller falls back to the default cardinal point.
            usage = element.mHasAssociations.OfType<IfcRelAssociatesMaterial>().Select(x => x.RelatingMaterial).OfType<IfcMaterialProfileSetUsage>().FirstOrDefault();
            IfcMaterialProfileSet set = usage == null ? null : usage.ForProfileSet;
            if (set == null)
            {
                IfcTypeProduct type = element.RelatingType as IfcTypeProduct;
                // The type's set is used when there is no usage or the usage has no profile set.
                // Any usage found is still returned for its cardinal point.
                set = type == null ? null : type.getMaterialProfileSet();
            }
            return set == null ? null : set.MaterialProfiles.FirstOrDefault();
        }
    }
}
