using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace ZenviNia.Properties
{
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("ZenviNia.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static Bitmap logo_ifc24x24
        {
            get
            {
                return (Bitmap)ResourceManager.GetObject("logo_ifc24x24", resourceCulture);
            }
        }

        internal static Bitmap tekla
        {
            get
            {
                return (Bitmap)ResourceManager.GetObject("tekla", resourceCulture);
            }
        }
    }
}
