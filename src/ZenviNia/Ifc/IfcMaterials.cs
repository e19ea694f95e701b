/*
 * Defines the IFC material entities: plain materials, layers and layer sets with their usages,
 * profiles and profile sets with their usages, material property sets, and the older per-release
 * mechanical and general property entities. Every class writes its STEP attributes in
 * BuildStringSTEP and reads them back in ReadStepAttributes in the same field order, and each
 * checks the release to add, drop or empty its fields. The duplicate constructors copy plain
 * fields and pass linked entities through db.Factory.Duplicate. SetSteel and SetMechanical create
 * property entities for a material and add their StepIds to a list the caller supplies. Profile
 * sets keep back-links in their member profiles and cache one usage per cardinal point.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    /// <summary>
    /// Marker interface with no members, implemented by both material definitions and material
    /// usage definitions so either kind can stand where a material select is expected.
    /// </summary>
    public interface IfcMaterialSelect { }

    /// <summary>
    /// Base of the material definitions. Associate hands the currently stored relationship, this
    /// definition and the object to IfcRelAssociatesMaterial.Associate, then keeps whatever comes
    /// back, so each later call starts from the latest relationship.
    /// </summary>
    [Serializable]
    public abstract class IfcMaterialDefinition : BaseClassIfc, IfcMaterialSelect
    {
        /// <summary>
        /// Starts null; Associate replaces it with the relationship it gets back.
        /// </summary>
        internal IfcRelAssociatesMaterial mAssociatedTo;
        protected IfcMaterialDefinition() : base() { }
        protected IfcMaterialDefinition(DatabaseIfc db) : base(db) { }
        /// <summary>
        /// The options argument is accepted but not passed on, so this level copies nothing beyond
        /// what base(db, m) does.
        /// </summary>
        protected IfcMaterialDefinition(DatabaseIfc db, IfcMaterialDefinition m, DuplicateOptions options) : base(db, m) { }
        public IfcRelAssociatesMaterial Associate(IfcObjectDefinition obj)
        {
            // The assignment is itself the return value, so the caller gets exactly the
            // relationship now stored.
            return mAssociatedTo = IfcRelAssociatesMaterial.Associate(mAssociatedTo, this, obj);
        }
    }

    /// <summary>
    /// Base of the usage definitions; the association logic repeats IfcMaterialDefinition's but
    /// sits in a separate hierarchy, so a usage keeps its own mAssociatedTo.
    /// </summary>
    [Serializable]
    public abstract class IfcMaterialUsageDefinition : BaseClassIfc, IfcMaterialSelect
    {
        internal IfcRelAssociatesMaterial mAssociatedTo;
        protected IfcMaterialUsageDefinition() : base() { }
        protected IfcMaterialUsageDefinition(DatabaseIfc db) : base(db) { }
        protected IfcMaterialUsageDefinition(DatabaseIfc db, IfcMaterialUsageDefinition m, DuplicateOptions options) : base(db, m) { }
        public IfcRelAssociatesMaterial Associate(IfcObjectDefinition obj)
        {
            return mAssociatedTo = IfcRelAssociatesMaterial.Associate(mAssociatedTo, this, obj);
        }
    }

    [Serializable]
    public class IfcMaterial : IfcMaterialDefinition
    {
        /// <summary>
        /// The name starts as an empty string while description and category start null, so a new
        /// material never holds a null name unless one is assigned.
        /// </summary>
        internal string mName = "";
        internal string mDescription, mCategory;
        public string Name { get { return mName; } set { mName = value; } }
        internal IfcMaterial() : base() { }
        public IfcMaterial(DatabaseIfc db, string name) : base(db) { mName = name; }
        /// <summary>
        /// Copies only the three strings; no property entities created by SetSteel or SetMechanical
        /// are copied with the material.
        /// </summary>
        internal IfcMaterial(DatabaseIfc db, IfcMaterial m, DuplicateOptions options) : base(db, m, options) { mName = m.mName; mDescription = m.mDescription; mCategory = m.mCategory; }

        // IFC2x3 writes the entities of mechanical (or steel) and general material properties; from
        // IFC4 the same values go to the property sets Pset_MaterialMechanical, Pset_MaterialCommon
        // and Pset_MaterialSteel. Zero viscosity and zero steel values are left out.
        public void SetSteel(double dynamicViscosity, double youngModulus, double shearModulus, double poissonRatio, double thermalExpansionCoefficient, double massDensity, double yieldStress, double ultimateStress, double ultimateStrain, double hardeningModule, double proportionalStress, double plasticStrain, List<int> genData)
        {
            // Before IFC4 a single steel entity carries the mechanical and steel values, and mass
            // density goes to a separate general entity because the steel entity has no field for
            // it. The early return keeps the property-set path below from running as well.
            if (Database.Release < ReleaseVersion.IFC4)
            {
                genData.Add(new IfcMechanicalSteelMaterialProperties(this, dynamicViscosity, youngModulus, shearModulus, poissonRatio, thermalExpansionCoefficient, yieldStress, ultimateStress, ultimateStrain, hardeningModule, proportionalStress, plasticStrain).StepId);
                genData.Add(new IfcGeneralMaterialProperties(this, massDensity).StepId);
                return;
            }
            // From IFC4 the mechanical and common sets come from SetMechanical first, then the
            // steel set is built, so a steel material ends up with three property sets.
            SetMechanical(dynamicViscosity, youngModulus, shearModulus, poissonRatio, thermalExpansionCoefficient, massDensity, genData);
            IfcMaterialProperties steel = new IfcMaterialProperties("Pset_MaterialSteel", this);
            // The set's StepId goes into genData before any of its properties are added.
            genData.Add(steel.StepId);
            // Each steel value passes through addProperty, so a zero is dropped. For example,
            // yieldStress 0 gives no YieldStress property, but the Pset_MaterialSteel set is still
            // created and listed.
            addProperty(steel, "YieldStress", new IfcPressureMeasure(yieldStress), genData);
            addProperty(steel, "UltimateStress", new IfcPressureMeasure(ultimateStress), genData);
            addProperty(steel, "UltimateStrain", new IfcPositiveRatioMeasure(ultimateStrain), genData);
            addProperty(steel, "HardeningModule", new IfcModulusOfElasticityMeasure(hardeningModule), genData);
            addProperty(steel, "ProportionalStress", new IfcPressureMeasure(proportionalStress), genData);
            addProperty(steel, "PlasticStrain", new IfcPositiveRatioMeasure(plasticStrain), genData);
        }
        /// <summary>
        /// Before IFC4 this writes one mechanical entity and one general entity. From IFC4 it
        /// writes the Pset_MaterialMechanical and Pset_MaterialCommon sets.
        /// </summary>
        public void SetMechanical(double dynamicViscosity, double youngModulus, double shearModulus, double poissonRatio, double thermalExpansionCoefficient, double massDensity, List<int> genData)
        {
            if (Database.Release < ReleaseVersion.IFC4)
            {
                genData.Add(new IfcMechanicalMaterialProperties(this, dynamicViscosity, youngModulus, shearModulus, poissonRatio, thermalExpansionCoefficient).StepId);
                genData.Add(new IfcGeneralMaterialProperties(this, massDensity).StepId);
                return;
            }
            IfcMaterialProperties mechanical = new IfcMaterialProperties("Pset_MaterialMechanical", this);
            genData.Add(mechanical.StepId);
            // Only DynamicViscosity goes through addProperty and is dropped when zero; the four
            // values below are added directly, so for example poissonRatio 0 still gives a
            // PoissonRatio property holding 0.
            addProperty(mechanical, "DynamicViscosity", new IfcDynamicViscosityMeasure(dynamicViscosity), genData);
            mechanical.AddProperty(new IfcPropertySingleValue(Database, "YoungModulus", new IfcModulusOfElasticityMeasure(youngModulus)), genData);
            mechanical.AddProperty(new IfcPropertySingleValue(Database, "ShearModulus", new IfcModulusOfElasticityMeasure(shearModulus)), genData);
            mechanical.AddProperty(new IfcPropertySingleValue(Database, "PoissonRatio", new IfcPositiveRatioMeasure(poissonRatio)), genData);
            mechanical.AddProperty(new IfcPropertySingleValue(Database, "ThermalExpansionCoefficient", new IfcThermalExpansionCoefficientMeasure(thermalExpansionCoefficient)), genData);
            // Mass density goes to its own common set rather than the mechanical one.
            IfcMaterialProperties common = new IfcMaterialProperties("Pset_MaterialCommon", this);
            genData.Add(common.StepId);
            common.AddProperty(new IfcPropertySingleValue(Database, "MassDensity", new IfcMassDensityMeasure(massDensity)), genData);
        }
        /// <summary>
        /// Adds the property only when the measure's mValue is nonzero; the set itself is not
        /// touched otherwise.
        /// </summary>
        private void addProperty(IfcMaterialProperties properties, string name, IfcMeasureValue value, List<int> genData)
        {
            if (value.mValue != 0)
                properties.AddProperty(new IfcPropertySingleValue(Database, name, value), genData);
        }
        /// <summary>
        /// IFC2x3 writes only the name; IFC4 adds description and category in that order, matching
        /// ReadStepAttributes below.
        /// </summary>
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return ParserSTEP.StringToString(mName) + (release < ReleaseVersion.IFC4 ? "" : "," + ParserSTEP.StringToString(mDescription) + "," + ParserSTEP.StringToString(mCategory));
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The base attributes are read first, then the name, then the two IFC4-only strings,
            // in the same order they are written.
            mName = ParserSTEP.StripString(str, ref pos, len);
            if (release >= ReleaseVersion.IFC4)
            {
                mDescription = ParserSTEP.StripString(str, ref pos, len);
                mCategory = ParserSTEP.StripString(str, ref pos, len);
            }
        }
    }

    /// <summary>
    /// One layer of a layer set: a material link, a thickness and, from IFC4, name, description,
    /// category and priority.
    /// </summary>
    [Serializable]
    public class IfcMaterialLayer : IfcMaterialDefinition
    {
        internal IfcMaterial mMaterial;
        internal double mLayerThickness;
        /// <summary>
        /// Held as raw STEP text and defaulting to "$". It is written without quoting and read back
        /// with StripField without parsing, so whatever token is read is written out again
        /// unchanged.
        /// </summary>
        internal string mIsVentilated = "$";
        internal string mName, mDescription, mCategory;
        /// <summary>
        /// int.MinValue marks an unset priority and is written as "$".
        /// </summary>
        internal int mPriority = int.MinValue;
        public double LayerThickness { get { return mLayerThickness; } }
        internal IfcMaterialLayer() : base() { }
        internal IfcMaterialLayer(DatabaseIfc db, IfcMaterialLayer m, DuplicateOptions options) : base(db, m, options)
        {
            // The material is duplicated through the factory, while the thickness and strings are
            // copied directly.
            mMaterial = db.Factory.Duplicate(m.mMaterial, options);
            mLayerThickness = m.mLayerThickness;
            mIsVentilated = m.mIsVentilated;
            mName = m.mName;
            mDescription = m.mDescription;
            mCategory = m.mCategory;
            mPriority = m.mPriority;
        }
        /// <summary>
        /// Takes the database from the material; ventilation stays "$" and priority stays unset.
        /// </summary>
        public IfcMaterialLayer(IfcMaterial material, double thickness, string name) : base(material.Database)
        {
            mMaterial = material;
            mLayerThickness = thickness;
            mName = name;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The first three fields are written in every release; the IFC4 tail appends name,
            // description, category and priority.
            return ParserSTEP.LinkToString(mMaterial) + "," + ParserSTEP.DoubleToString(mLayerThickness) + "," + mIsVentilated + (release < ReleaseVersion.IFC4 ? "" :
                "," + ParserSTEP.StringToString(mName) + "," + ParserSTEP.StringToString(mDescription) + "," + ParserSTEP.StringToString(mCategory) + "," + (mPriority == int.MinValue ? "$" : mPriority.ToString()));
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mMaterial = StepFields.StripLink<IfcMaterial>(str, ref pos, len, dictionary);
            mLayerThickness = ParserSTEP.StripDouble(str, ref pos, len);
            mIsVentilated = ParserSTEP.StripField(str, ref pos, len);
            if (release >= ReleaseVersion.IFC4)
            {
                mName = ParserSTEP.StripString(str, ref pos, len);
                mDescription = ParserSTEP.StripString(str, ref pos, len);
                mCategory = ParserSTEP.StripString(str, ref pos, len);
                // Priority is read as a double. If StripDouble returns NaN the int.MinValue marker
                // is restored; otherwise the value is truncated to int, so 2.0 becomes 2.
                double priority = ParserSTEP.StripDouble(str, ref pos, len);
                mPriority = double.IsNaN(priority) ? int.MinValue : (int)priority;
            }
        }
    }

    /// <summary>
    /// An ordered list of layers with a name and, from IFC4, a description.
    /// </summary>
    [Serializable]
    public class IfcMaterialLayerSet : IfcMaterialDefinition
    {
        internal List<IfcMaterialLayer> mMaterialLayers = new List<IfcMaterialLayer>();
        internal string mLayerSetName, mDescription;
        // Total thickness of the layers.
        internal double TotalThickness { get { return mMaterialLayers.Sum(x => x.LayerThickness); } }
        internal IfcMaterialLayerSet() : base() { }
        internal IfcMaterialLayerSet(DatabaseIfc db, IfcMaterialLayerSet m, DuplicateOptions options) : base(db, m, options)
        {
            // Each layer is duplicated through the factory, keeping the source order.
            mMaterialLayers.AddRange(m.mMaterialLayers.Select(x => db.Factory.Duplicate(x, options)));
            mLayerSetName = m.mLayerSetName;
            mDescription = m.mDescription;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The layer links come first and the name second; the description is appended only
            // from IFC4.
            return ParserSTEP.ListLinksToString(mMaterialLayers) + "," + ParserSTEP.StringToString(mLayerSetName) + (release < ReleaseVersion.IFC4 ? "" : "," + ParserSTEP.StringToString(mDescription));
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Replaces the whole list with the one parsed from the file.
            mMaterialLayers = StepFields.StripLinks<IfcMaterialLayer>(str, ref pos, len, dictionary);
            mLayerSetName = ParserSTEP.StripString(str, ref pos, len);
            if (release >= ReleaseVersion.IFC4)
                mDescription = ParserSTEP.StripString(str, ref pos, len);
        }
    }

    /// <summary>
    /// Places a layer set on an element by giving a layer direction, a sense and an offset from the
    /// reference line.
    /// </summary>
    [Serializable]
    public class IfcMaterialLayerSetUsage : IfcMaterialUsageDefinition
    {
        internal IfcMaterialLayerSet mForLayerSet;
        internal IfcLayerSetDirectionEnum mLayerSetDirection;
        internal IfcDirectionSenseEnum mDirectionSense;
        internal double mOffsetFromReferenceLine;
        internal IfcMaterialLayerSetUsage() : base() { }
        internal IfcMaterialLayerSetUsage(DatabaseIfc db, IfcMaterialLayerSetUsage m, DuplicateOptions options) : base(db, m, options)
        {
            mForLayerSet = db.Factory.Duplicate(m.mForLayerSet, options);
            mLayerSetDirection = m.mLayerSetDirection;
            mDirectionSense = m.mDirectionSense;
            mOffsetFromReferenceLine = m.mOffsetFromReferenceLine;
        }
        /// <summary>
        /// Takes the database from the set it points to.
        /// </summary>
        public IfcMaterialLayerSetUsage(IfcMaterialLayerSet set, IfcLayerSetDirectionEnum direction, IfcDirectionSenseEnum sense, double offset) : base(set.Database)
        {
            mForLayerSet = set;
            mLayerSetDirection = direction;
            mDirectionSense = sense;
            mOffsetFromReferenceLine = offset;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The enums are written as ".NAME." from ToString, so their member names are what
            // appears in the file. IFC4 adds a trailing "$" for an attribute this class does not
            // store, and ReadStepAttributes does not read that field.
            return ParserSTEP.LinkToString(mForLayerSet) + ",." + mLayerSetDirection.ToString() + ".,." + mDirectionSense.ToString() + ".," + ParserSTEP.DoubleToString(mOffsetFromReferenceLine) + (release < ReleaseVersion.IFC4 ? "" : ",$");
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mForLayerSet = StepFields.StripLink<IfcMaterialLayerSet>(str, ref pos, len, dictionary);
            // The current field value is passed to StripEnum together with the text being parsed.
            mLayerSetDirection = StepFields.StripEnum(str, ref pos, len, mLayerSetDirection);
            mDirectionSense = StepFields.StripEnum(str, ref pos, len, mDirectionSense);
            mOffsetFromReferenceLine = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }

    // IfcMaterialProfile, IfcMaterialProfileSet and IfcMaterialProfileSetUsage exist from IFC4 only.
    [Serializable]
    public class IfcMaterialProfile : IfcMaterialDefinition
    {
        /// <summary>
        /// Profile fields and their links exist only from IFC4, as the note above says.
        /// </summary>
        internal string mName, mDescription, mCategory;
        internal IfcMaterial mMaterial;
        internal IfcProfileDef mProfile;
        /// <summary>
        /// Back-link to the owning set. The profile's own constructors never set it;
        /// IfcMaterialProfileSet assigns it when it adds, duplicates or reads the profile.
        /// </summary>
        internal IfcMaterialProfileSet mToMaterialProfileSet;
        public string Name { get { return mName; } }
        public IfcMaterial Material { get { return mMaterial; } }
        public IfcProfileDef Profile { get { return mProfile; } }
        public IfcMaterialProfileSet ToMaterialProfileSet { get { return mToMaterialProfileSet; } }
        internal IfcMaterialProfile() : base() { }
        /// <summary>
        /// The back-link is left null here; the owning set's duplicate constructor points it at the
        /// new set.
        /// </summary>
        internal IfcMaterialProfile(DatabaseIfc db, IfcMaterialProfile m, DuplicateOptions options) : base(db, m, options)
        {
            mName = m.mName;
            mDescription = m.mDescription;
            mCategory = m.mCategory;
            mMaterial = db.Factory.Duplicate(m.mMaterial, options);
            mProfile = db.Factory.Duplicate(m.mProfile, options);
        }
        public IfcMaterialProfile(string name, IfcMaterial material, IfcProfileDef profile) : base(material.Database)
        {
            mName = name;
            mMaterial = material;
            mProfile = profile;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Returns an empty string before IFC4, for which no attributes are built.
            if (release < ReleaseVersion.IFC4)
                return "";
            // The "$" in the fifth place fills an attribute this class does not store;
            // ReadStepAttributes skips the same position.
            return ParserSTEP.StringToString(mName) + "," + ParserSTEP.StringToString(mDescription) + "," + ParserSTEP.LinkToString(mMaterial) + "," + ParserSTEP.LinkToString(mProfile) + ",$," + ParserSTEP.StringToString(mCategory);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mName = ParserSTEP.StripString(str, ref pos, len);
            mDescription = ParserSTEP.StripString(str, ref pos, len);
            mMaterial = StepFields.StripLink<IfcMaterial>(str, ref pos, len, dictionary);
            mProfile = StepFields.StripLink<IfcProfileDef>(str, ref pos, len, dictionary);
            // Reads and discards the fifth field so the category is taken from the right position.
            ParserSTEP.StripField(str, ref pos, len);
            mCategory = ParserSTEP.StripString(str, ref pos, len);
        }
    }

    /// <summary>
    /// An ordered group of material profiles. It links each member back to itself and keeps a cache
    /// of usages.
    /// </summary>
    [Serializable]
    public class IfcMaterialProfileSet : IfcMaterialDefinition
    {
        internal string mName, mDescription;
        internal List<IfcMaterialProfile> mMaterialProfiles = new List<IfcMaterialProfile>();
        /// <summary>
        /// Usage cache keyed by cardinal point. It is not copied by the duplicate constructor and
        /// not rebuilt by ReadStepAttributes.
        /// </summary>
        internal Dictionary<IfcCardinalPointReference, IfcMaterialProfileSetUsage> mUsages = new Dictionary<IfcCardinalPointReference, IfcMaterialProfileSetUsage>();
        public List<IfcMaterialProfile> MaterialProfiles { get { return mMaterialProfiles; } }
        // The material written in place of the set where a release has no profile sets.
        internal IfcMaterial PrimaryMaterial { get { return mMaterialProfiles.Select(x => x.Material).FirstOrDefault(x => x != null); } }
        internal IfcMaterialProfileSet() : base() { }
        internal IfcMaterialProfileSet(DatabaseIfc db, IfcMaterialProfileSet m, DuplicateOptions options) : base(db, m, options)
        {
            mName = m.mName;
            mDescription = m.mDescription;
            // Each profile is duplicated through the factory and its back-link is set to the new
            // set before it is added, so the copied members point at the copy.
            foreach (IfcMaterialProfile profile in m.mMaterialProfiles)
            {
                IfcMaterialProfile duplicate = db.Factory.Duplicate(profile, options);
                duplicate.mToMaterialProfileSet = this;
                mMaterialProfiles.Add(duplicate);
            }
        }
        /// <summary>
        /// A new set starts with one profile and links that profile back to itself.
        /// </summary>
        public IfcMaterialProfileSet(string name, IfcMaterialProfile profile) : base(profile.Database)
        {
            mName = name;
            mMaterialProfiles.Add(profile);
            profile.mToMaterialProfileSet = this;
        }
        // One usage per set and cardinal point serves every member placed that way.
        internal IfcMaterialProfileSetUsage Usage(IfcCardinalPointReference cardinal = IfcCardinalPointReference.DEFAULT)
        {
            IfcMaterialProfileSetUsage usage;
            // The first call for a cardinal point creates a usage and stores it; later calls with
            // the same point return that same instance.
            if (!mUsages.TryGetValue(cardinal, out usage))
                mUsages[cardinal] = usage = new IfcMaterialProfileSetUsage(this) { CardinalPoint = cardinal };
            return usage;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            if (release < ReleaseVersion.IFC4)
                return "";
            // Empty before IFC4. The trailing "$" is an attribute not stored here, and the reader
            // does not read it.
            return ParserSTEP.StringToString(mName) + "," + ParserSTEP.StringToString(mDescription) + "," + ParserSTEP.ListLinksToString(mMaterialProfiles) + ",$";
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mName = ParserSTEP.StripString(str, ref pos, len);
            mDescription = ParserSTEP.StripString(str, ref pos, len);
            mMaterialProfiles = StepFields.StripLinks<IfcMaterialProfile>(str, ref pos, len, dictionary);
            // The back-links are restored after reading, since the profiles read from the file do
            // not carry them.
            foreach (IfcMaterialProfile profile in mMaterialProfiles)
                profile.mToMaterialProfileSet = this;
        }
    }

    /// <summary>
    /// Places a profile set on a member at a cardinal point. From IFC4 it is the only usage path,
    /// and it writes nothing for earlier releases.
    /// </summary>
    [Serializable]
    public class IfcMaterialProfileSetUsage : IfcMaterialUsageDefinition
    {
        internal IfcMaterialProfileSet mForProfileSet;
        /// <summary>
        /// DEFAULT stands for an unset cardinal point and is written as "$".
        /// </summary>
        internal IfcCardinalPointReference mCardinalPoint = IfcCardinalPointReference.DEFAULT;
        public IfcMaterialProfileSet ForProfileSet { get { return mForProfileSet; } }
        public IfcCardinalPointReference CardinalPoint { get { return mCardinalPoint; } set { mCardinalPoint = value; } }
        internal IfcMaterialProfileSetUsage() : base() { }
        /// <summary>
        /// Takes the database from the set it points to; the cardinal point stays DEFAULT until
        /// set.
        /// </summary>
        public IfcMaterialProfileSetUsage(IfcMaterialProfileSet set) : base(set.Database) { mForProfileSet = set; }
        internal IfcMaterialProfileSetUsage(DatabaseIfc db, IfcMaterialProfileSetUsage m, DuplicateOptions options) : base(db, m, options)
        {
            mForProfileSet = db.Factory.Duplicate(m.mForProfileSet, options);
            mCardinalPoint = m.mCardinalPoint;
        }
        // The cardinal point is written as its IFC integer, DEFAULT as unset.
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // A member with integer value n is written as n. The final "$" is an attribute this
            // class does not store.
            return release < ReleaseVersion.IFC4 ? "" : ParserSTEP.LinkToString(mForProfileSet) + "," + (mCardinalPoint == IfcCardinalPointReference.DEFAULT ? "$" : ((int)mCardinalPoint).ToString()) + ",$";
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mForProfileSet = StepFields.StripLink<IfcMaterialProfileSet>(str, ref pos, len, dictionary);
            int cardinal;
            // The field is taken only when it parses as an int that the enum defines. "$", text or
            // an undefined number fail the check, so the field's DEFAULT initializer stays in
            // place.
            if (int.TryParse(ParserSTEP.StripField(str, ref pos, len), out cardinal) && Enum.IsDefined(typeof(IfcCardinalPointReference), cardinal))
                mCardinalPoint = (IfcCardinalPointReference)cardinal;
        }
    }

    /// <summary>
    /// A named extended property set that also links to the material definition it describes.
    /// </summary>
    [Serializable]
    public class IfcMaterialProperties : IfcExtendedProperties
    {
        internal IfcMaterialDefinition mMaterial;
        internal IfcMaterialProperties() : base() { }
        public IfcMaterialProperties(string name, IfcMaterialDefinition material) : base(material.Database, name) { mMaterial = material; }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            string str = base.BuildStringSTEP(release);
            // When the base builds an empty string, the result stays empty. Otherwise the material
            // link is appended as the last attribute, after the base's fields.
            return string.IsNullOrEmpty(str) ? "" : str + "," + ParserSTEP.LinkToString(mMaterial);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The material link is read after the base attributes, matching the write order.
            mMaterial = StepFields.StripLink<IfcMaterialDefinition>(str, ref pos, len, dictionary);
        }
    }

    // The IFC2x3 material property entities (replaced by property sets from IFC4).
    [Serializable]
    public class IfcMechanicalMaterialProperties : BaseClassIfc
    {
        /// <summary>
        /// Material the mechanical values belong to.
        /// </summary>
        internal IfcMaterial mMaterial;
        /// <summary>
        /// Every value starts at NaN, the marker these fields use for unset.
        /// </summary>
        internal double mDynamicViscosity = double.NaN, mYoungModulus = double.NaN, mShearModulus = double.NaN, mPoissonRatio = double.NaN, mThermalExpansionCoefficient = double.NaN;
        internal IfcMechanicalMaterialProperties() : base() { }
        internal IfcMechanicalMaterialProperties(IfcMaterial material, double dynamicViscosity, double youngModulus, double shearModulus, double poissonRatio, double thermalExpansionCoefficient) : base(material.Database)
        {
            mMaterial = material;
            // Only viscosity maps zero to NaN. The other four values are stored as given, zero
            // included.
            mDynamicViscosity = dynamicViscosity == 0 ? double.NaN : dynamicViscosity;
            mYoungModulus = youngModulus;
            mShearModulus = shearModulus;
            mPoissonRatio = poissonRatio;
            mThermalExpansionCoefficient = thermalExpansionCoefficient;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Returns an empty string from IFC4 on, and the steel subclass checks that same string
            // to decide whether to append its own fields.
            if (release >= ReleaseVersion.IFC4)
                return "";
            return ParserSTEP.LinkToString(mMaterial) + "," + ParserSTEP.DoubleOptionalToString(mDynamicViscosity) + "," + ParserSTEP.DoubleOptionalToString(mYoungModulus) + "," + ParserSTEP.DoubleOptionalToString(mShearModulus) + "," +
                ParserSTEP.DoubleOptionalToString(mPoissonRatio) + "," + ParserSTEP.DoubleOptionalToString(mThermalExpansionCoefficient);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mMaterial = StepFields.StripLink<IfcMaterial>(str, ref pos, len, dictionary);
            // The values are read in the same order they are written, after the material link.
            mDynamicViscosity = ParserSTEP.StripDouble(str, ref pos, len);
            mYoungModulus = ParserSTEP.StripDouble(str, ref pos, len);
            mShearModulus = ParserSTEP.StripDouble(str, ref pos, len);
            mPoissonRatio = ParserSTEP.StripDouble(str, ref pos, len);
            mThermalExpansionCoefficient = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcMechanicalSteelMaterialProperties : IfcMechanicalMaterialProperties
    {
        /// <summary>
        /// Six steel values in the fixed order listed in BuildStringSTEP's comment below, each
        /// starting at NaN.
        /// </summary>
        internal double[] mSteel = new double[] { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN };
        internal IfcMechanicalSteelMaterialProperties() : base() { }
        internal IfcMechanicalSteelMaterialProperties(IfcMaterial material, double dynamicViscosity, double youngModulus, double shearModulus, double poissonRatio, double thermalExpansionCoefficient,
            double yieldStress, double ultimateStress, double ultimateStrain, double hardeningModule, double proportionalStress, double plasticStrain)
            : base(material, dynamicViscosity, youngModulus, shearModulus, poissonRatio, thermalExpansionCoefficient)
        {
            // Every zero steel value becomes NaN; for example, hardeningModule 0 is stored as NaN
            // while yieldStress 355 stays 355.
            mSteel = new double[] { yieldStress, ultimateStress, ultimateStrain, hardeningModule, proportionalStress, plasticStrain }.Select(x => x == 0 ? double.NaN : x).ToArray();
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // An empty base string, which happens from IFC4 on, leaves the steel entity empty too.
            string str = base.BuildStringSTEP(release);
            // YieldStress, UltimateStress, UltimateStrain, HardeningModule, ProportionalStress,
            // PlasticStrain, Relaxations.
            return string.IsNullOrEmpty(str) ? "" : str + "," + string.Join(",", mSteel.Select(x => ParserSTEP.DoubleOptionalToString(x))) + ",$";
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The six steel values are read after the base's six fields; the trailing relaxations
            // field is not read.
            for (int i = 0; i < mSteel.Length; i++)
                mSteel[i] = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcGeneralMaterialProperties : BaseClassIfc
    {
        internal IfcMaterial mMaterial;
        /// <summary>
        /// Molecular weight and porosity are never set by the constructor, so they remain NaN
        /// unless read from a file.
        /// </summary>
        internal double mMolecularWeight = double.NaN, mPorosity = double.NaN, mMassDensity = double.NaN;
        internal IfcGeneralMaterialProperties() : base() { }
        internal IfcGeneralMaterialProperties(IfcMaterial material, double massDensity) : base(material.Database)
        {
            mMaterial = material;
            // Mass density is stored as given; unlike viscosity, a zero is not mapped to NaN.
            mMassDensity = massDensity;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            if (release >= ReleaseVersion.IFC4)
                return "";
            return ParserSTEP.LinkToString(mMaterial) + "," + ParserSTEP.DoubleOptionalToString(mMolecularWeight) + "," + ParserSTEP.DoubleOptionalToString(mPorosity) + "," + ParserSTEP.DoubleOptionalToString(mMassDensity);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mMaterial = StepFields.StripLink<IfcMaterial>(str, ref pos, len, dictionary);
            mMolecularWeight = ParserSTEP.StripDouble(str, ref pos, len);
            mPorosity = ParserSTEP.StripDouble(str, ref pos, len);
            mMassDensity = ParserSTEP.StripDouble(str, ref pos, len);
        }
    }
}
