/*
 * Declares the enumerations for structural analysis, loads, coordinate systems, length measures
 * and profile kinds. Also holds shared readers that each take one attribute from a STEP line. Each
 * reader moves pos past the field it consumes, so calls must follow the attribute order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ZenviNia.STEP;

namespace ZenviNia.Ifc
{
    public enum IfcAnalysisModelTypeEnum { IN_PLANE_LOADING_2D, OUT_PLANE_LOADING_2D, LOADING_3D, USERDEFINED, NOTDEFINED }
    public enum IfcLoadGroupTypeEnum { LOAD_GROUP, LOAD_CASE, LOAD_COMBINATION_GROUP, LOAD_COMBINATION, USERDEFINED, NOTDEFINED }
    public enum IfcActionTypeEnum { PERMANENT_G, VARIABLE_Q, EXTRAORDINARY_A, USERDEFINED, NOTDEFINED }
    public enum IfcActionSourceTypeEnum { DEAD_LOAD_G, COMPLETION_G1, LIVE_LOAD_Q, SNOW_S, WIND_W, PRESTRESSING_P, SETTLEMENT_U, TEMPERATURE_T, EARTHQUAKE_E, FIRE, IMPULSE, IMPACT, TRANSPORT, ERECTION, PROPPING, SYSTEM_IMPERFECTION, SHRINKAGE, CREEP, LACK_OF_FIT, BUOYANCY, ICE, CURRENT, WAVE, RAIN, BRAKES, USERDEFINED, NOTDEFINED }
    public enum IfcGlobalOrLocalEnum { GLOBAL_COORDS, LOCAL_COORDS }
    public enum IfcProjectedOrTrueLengthEnum { PROJECTED_LENGTH, TRUE_LENGTH }
    public enum IfcProfileTypeEnum { CURVE, AREA }

    internal static class StepFields
    {
        /// <summary>
        /// Only a field that starts with a dot is parsed. All dots are removed and the rest is
        /// matched case-insensitively, so .global_coords. gives GLOBAL_COORDS. An unset field, or a
        /// name the enum lacks, gives fallback.
        /// </summary>
        internal static T StripEnum<T>(string str, ref int pos, int len, T fallback) where T : struct
        {
            string field = ParserSTEP.StripField(str, ref pos, len);
            T result;
            if (field.StartsWith(".") && Enum.TryParse<T>(field.Replace(".", ""), true, out result))
                return result;
            return fallback;
        }
        /// <summary>
        /// Reads one entity reference (or, below, a list of them) and resolves it by id through the
        /// dictionary with BaseClassIfc.Lookup.
        /// </summary>
        internal static T StripLink<T>(string str, ref int pos, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary) where T : class
        {
            return BaseClassIfc.Lookup<T>(dictionary, ParserSTEP.StripLink(str, ref pos, len));
        }
        internal static List<T> StripLinks<T>(string str, ref int pos, int len, ConcurrentDictionary<int, BaseClassIfc> dictionary) where T : class
        {
            return BaseClassIfc.Lookup<T>(dictionary, ParserSTEP.StripListLink(str, ref pos, len));
        }
    }
}
