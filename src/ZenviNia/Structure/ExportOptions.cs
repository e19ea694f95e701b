/*
 * Holds export switches as plain properties over private fields, with no checks. By default IFC4
 * and Compliant are on and vertical column generation is off.
 */
namespace ZenviNia.Structure
{
    public class ExportOptions
    {
        private bool mIFC4 = true;
        private bool mCompliant = true;
        private bool mGenerateVerticalColumns = false;
        public bool IFC4 { get { return mIFC4; } set { mIFC4 = value; } }
        public bool Compliant { get { return mCompliant; } set { mCompliant = value; } }
        public bool GenerateVerticalColumns { get { return mGenerateVerticalColumns; } set { mGenerateVerticalColumns = value; } }
        public ExportOptions()
        {
        }
    }
}
