/*
 * Models IFC unit entities and moves each one to and from its STEP attribute text. Every class
 * writes its attributes in BuildStringSTEP and reads them back in ReadStepAttributes in the same
 * order. Subclasses call the base first, so the shared named-unit fields come before their own.
 * Named units (SI or conversion-based) and derived units both count as IfcUnit: derived units are
 * products of named units raised to integer exponents, measures pair a value with a unit, and a
 * unit assignment lists the units a model uses. New entities take their database from the db
 * argument or from an entity they are built from.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    public interface IfcUnit { }

    [Serializable]
    public class IfcDimensionalExponents : BaseClassIfc
    {
        /// <summary>
        /// Seven base exponents in the order listed in IfcNamedUnit.dimensions; unset slots stay
        /// zero.
        /// </summary>
        internal int[] mExponents = new int[7];
        internal IfcDimensionalExponents() : base() { }
        /// <summary>
        /// At most seven values are copied and the rest stay zero, so exponents (1, 1, -2) are
        /// written as 1,1,-2,0,0,0,0 and an eighth value would be dropped.
        /// </summary>
        internal IfcDimensionalExponents(DatabaseIfc db, params int[] exponents) : base(db) { Array.Copy(exponents, mExponents, Math.Min(7, exponents.Length)); }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Writes the bare integers comma-separated, without list brackets.
            return string.Join(",", mExponents);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Reads exactly seven integers, matching the seven written by BuildStringSTEP.
            for (int i = 0; i < 7; i++)
                mExponents[i] = ParserSTEP.StripInt(str, ref pos, len);
        }
    }

    [Serializable]
    public abstract class IfcNamedUnit : BaseClassIfc, IfcUnit
    {
        /// <summary>
        /// Null unless explicitDimensions was set; a null value is written as the derived marker
        /// "*".
        /// </summary>
        internal IfcDimensionalExponents mDimensions;
        internal IfcUnitEnum mUnitType;
        protected IfcNamedUnit() : base() { }
        protected IfcNamedUnit(DatabaseIfc db, IfcUnitEnum unitType, bool explicitDimensions) : base(db)
        {
            mUnitType = unitType;
            // IfcSIUnit passes false and IfcConversionBasedUnit passes true, so only
            // conversion-based units get their own exponents entity, built from the unit type.
            if (explicitDimensions)
                mDimensions = new IfcDimensionalExponents(db, dimensions(unitType));
        }
        /// <summary>
        /// Maps a unit type to its base exponents. Force, as kilograms times metres per second
        /// squared, gives mass 1, length 1 and time -2. Pressure, force per square metre, lowers
        /// length to -1.
        /// </summary>
        private static int[] dimensions(IfcUnitEnum unitType)
        {
            // Length, mass, time, current, temperature, amount, luminous intensity.
            switch (unitType)
            {
                case IfcUnitEnum.LENGTHUNIT: return new int[] { 1, 0, 0, 0, 0, 0, 0 };
                case IfcUnitEnum.AREAUNIT: return new int[] { 2, 0, 0, 0, 0, 0, 0 };
                case IfcUnitEnum.VOLUMEUNIT: return new int[] { 3, 0, 0, 0, 0, 0, 0 };
                case IfcUnitEnum.MASSUNIT: return new int[] { 0, 1, 0, 0, 0, 0, 0 };
                case IfcUnitEnum.TIMEUNIT: return new int[] { 0, 0, 1, 0, 0, 0, 0 };
                case IfcUnitEnum.FORCEUNIT: return new int[] { 1, 1, -2, 0, 0, 0, 0 };
                case IfcUnitEnum.PRESSUREUNIT: return new int[] { -1, 1, -2, 0, 0, 0, 0 };
                case IfcUnitEnum.THERMODYNAMICTEMPERATUREUNIT: return new int[] { 0, 0, 0, 0, 1, 0, 0 };
                // Every other unit type, plane angle included, gets all seven exponents zero.
                default: return new int[7];
            }
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // A metre with no dimensions entity comes out as *,.LENGTHUNIT.; subclasses append
            // their fields after this.
            return (mDimensions == null ? "*" : ParserSTEP.LinkToString(mDimensions)) + ",." + mUnitType.ToString() + ".";
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // Dimensions first, then the unit type, the order BuildStringSTEP writes them.
            mDimensions = StepFields.StripLink<IfcDimensionalExponents>(str, ref pos, len, dictionary);
            mUnitType = StepFields.StripEnum(str, ref pos, len, mUnitType);
        }
    }

    [Serializable]
    public class IfcSIUnit : IfcNamedUnit
    {
        /// <summary>
        /// NONE stands for no prefix and is written as "$" rather than as an enumeration value.
        /// </summary>
        internal IfcSIPrefix mPrefix = IfcSIPrefix.NONE;
        internal IfcSIUnitName mName;
        internal IfcSIUnit() : base() { }
        public IfcSIUnit(DatabaseIfc db, IfcUnitEnum type, IfcSIPrefix prefix, IfcSIUnitName name) : base(db, type, false)
        {
            mPrefix = prefix;
            mName = name;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // A plain metre gives *,.LENGTHUNIT.,$,.METRE. while a kilogram gives
            // *,.MASSUNIT.,.KILO.,.GRAM. as its text.
            return base.BuildStringSTEP(release) + "," + (mPrefix == IfcSIPrefix.NONE ? "$" : "." + mPrefix.ToString() + ".") + ",." + mName.ToString() + ".";
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // NONE is given to StripEnum here, matching the "$" that BuildStringSTEP writes for
            // NONE.
            mPrefix = StepFields.StripEnum(str, ref pos, len, IfcSIPrefix.NONE);
            mName = StepFields.StripEnum(str, ref pos, len, mName);
        }
    }

    [Serializable]
    public class IfcConversionBasedUnit : IfcNamedUnit
    {
        internal string mName = "";
        internal IfcMeasureWithUnit mConversionFactor;
        internal IfcConversionBasedUnit() : base() { }
        /// <summary>
        /// The database comes from the factor, so factor must not be null; the exponents entity is
        /// created in that database from type.
        /// </summary>
        public IfcConversionBasedUnit(IfcUnitEnum type, string name, IfcMeasureWithUnit factor) : base(factor.Database, type, true)
        {
            mName = name;
            mConversionFactor = factor;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Written after the named-unit fields: the quoted name, then a reference to the factor
            // entity.
            return base.BuildStringSTEP(release) + "," + ParserSTEP.StringToString(mName) + "," + ParserSTEP.LinkToString(mConversionFactor);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mName = ParserSTEP.StripString(str, ref pos, len);
            mConversionFactor = StepFields.StripLink<IfcMeasureWithUnit>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public class IfcMeasureWithUnit : BaseClassIfc
    {
        internal IfcValue mValueComponent;
        internal IfcUnit mUnitComponent;
        internal IfcMeasureWithUnit() : base() { }
        /// <summary>
        /// The unit must derive from BaseClassIfc, as both IfcNamedUnit and IfcDerivedUnit do;
        /// otherwise the cast yields null and reading Database throws.
        /// </summary>
        public IfcMeasureWithUnit(IfcValue value, IfcUnit unit) : base((unit as BaseClassIfc).Database)
        {
            mValueComponent = value;
            mUnitComponent = unit;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // The value is written inline as its ValueString rather than as a reference, and a
            // null value as "$".
            return (mValueComponent == null ? "$" : mValueComponent.ValueString) + "," + ParserSTEP.LinkToString(mUnitComponent as BaseClassIfc);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mValueComponent = IfcMeasureValue.Parse(ParserSTEP.StripField(str, ref pos, len));
            mUnitComponent = StepFields.StripLink<IfcUnit>(str, ref pos, len, dictionary);
        }
    }

    [Serializable]
    public class IfcDerivedUnitElement : BaseClassIfc
    {
        internal IfcNamedUnit mUnit;
        internal int mExponent;
        internal IfcDerivedUnitElement() : base() { }
        /// <summary>
        /// One factor of a derived unit: a metre with exponent 1 beside a second with exponent -1
        /// gives a velocity.
        /// </summary>
        public IfcDerivedUnitElement(IfcNamedUnit unit, int exponent) : base(unit.Database)
        {
            mUnit = unit;
            mExponent = exponent;
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            return ParserSTEP.LinkToString(mUnit) + "," + mExponent.ToString();
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mUnit = StepFields.StripLink<IfcNamedUnit>(str, ref pos, len, dictionary);
            mExponent = ParserSTEP.StripInt(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcDerivedUnit : BaseClassIfc, IfcUnit
    {
        internal List<IfcDerivedUnitElement> mElements = new List<IfcDerivedUnitElement>();
        internal IfcDerivedUnitEnum mUnitType;
        internal string mUserDefinedType;
        internal IfcDerivedUnit() : base() { }
        /// <summary>
        /// Takes its database from the first element, which must not be null.
        /// </summary>
        public IfcDerivedUnit(IfcDerivedUnitElement element, IfcDerivedUnitEnum type) : base(element.Database)
        {
            mElements.Add(element);
            mUnitType = type;
        }
        public IfcDerivedUnit(IfcDerivedUnitElement element1, IfcDerivedUnitElement element2, IfcDerivedUnitEnum type) : this(element1, type)
        {
            mElements.Add(element2);
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Elements as a list of references, then the type enumeration, then the user-defined
            // type text.
            return ParserSTEP.ListLinksToString(mElements) + ",." + mUnitType.ToString() + ".," + ParserSTEP.StringToString(mUserDefinedType);
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            mElements = StepFields.StripLinks<IfcDerivedUnitElement>(str, ref pos, len, dictionary);
            mUnitType = StepFields.StripEnum(str, ref pos, len, mUnitType);
            mUserDefinedType = ParserSTEP.StripString(str, ref pos, len);
        }
    }

    [Serializable]
    public class IfcUnitAssignment : BaseClassIfc
    {
        public enum Length { Metre }
        internal List<IfcUnit> mUnits = new List<IfcUnit>();
        internal IfcUnitAssignment() : base() { }
        /// <summary>
        /// Takes its database from the first unit. Units must therefore hold at least one item,
        /// because First throws on an empty sequence, and that unit must derive from BaseClassIfc.
        /// </summary>
        public IfcUnitAssignment(IEnumerable<IfcUnit> units) : base((units.First() as BaseClassIfc).Database)
        {
            mUnits.AddRange(units);
        }
        // The SI set: lengths in metres, mass in kilograms, forces in newtons, stresses in pascals.
        public IfcUnitAssignment(DatabaseIfc db, Length length) : base(db)
        {
            // Length, area and volume units come from the database's factory; every unit after
            // them is a new entity created on each call.
            mUnits.Add(db.Factory.SILength);
            mUnits.Add(db.Factory.SIArea);
            mUnits.Add(db.Factory.SIVolume);
            mUnits.Add(new IfcSIUnit(db, IfcUnitEnum.MASSUNIT, IfcSIPrefix.KILO, IfcSIUnitName.GRAM));
            mUnits.Add(new IfcSIUnit(db, IfcUnitEnum.TIMEUNIT, IfcSIPrefix.NONE, IfcSIUnitName.SECOND));
            mUnits.Add(new IfcSIUnit(db, IfcUnitEnum.PLANEANGLEUNIT, IfcSIPrefix.NONE, IfcSIUnitName.RADIAN));
            mUnits.Add(new IfcSIUnit(db, IfcUnitEnum.FORCEUNIT, IfcSIPrefix.NONE, IfcSIUnitName.NEWTON));
            mUnits.Add(new IfcSIUnit(db, IfcUnitEnum.PRESSUREUNIT, IfcSIPrefix.NONE, IfcSIUnitName.PASCAL));
            mUnits.Add(new IfcSIUnit(db, IfcUnitEnum.THERMODYNAMICTEMPERATUREUNIT, IfcSIPrefix.NONE, IfcSIUnitName.KELVIN));
        }
        protected override string BuildStringSTEP(ReleaseVersion release)
        {
            // Units that do not derive from BaseClassIfc are dropped by OfType and so never
            // written.
            return ParserSTEP.ListLinksToString(mUnits.OfType<BaseClassIfc>());
        }
        internal override void ReadStepAttributes(string str, ref int pos, ReleaseVersion release, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary)
        {
            base.ReadStepAttributes(str, ref pos, release, len, dictionary);
            // The read list replaces the current one, including any units a constructor added.
            mUnits = StepFields.StripLinks<IfcUnit>(str, ref pos, len, dictionary);
        }
    }
}
