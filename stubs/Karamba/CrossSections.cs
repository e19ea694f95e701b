// Stand-in for Karamba3D (Karamba.CrossSections, Karamba.Materials): cross sections with their dimensions and materials, written for ZenviNia's calls.
using System;

namespace Karamba.Materials
{
    // One isotropic value serves every layer.
    public class FemMaterial
    {
        public string name = "";
        public Guid guid = Guid.NewGuid();
        public double _E;
        public double _G3;
        public double _gamma;
        public double _alphaT;

        public double E(int layer)
        {
            return _E;
        }

        public double G3(int layer)
        {
            return _G3;
        }

        public double gamma()
        {
            return _gamma;
        }

        public double alphaT(int layer)
        {
            return _alphaT;
        }
    }
}

namespace Karamba.CrossSections
{
    public class CroSec
    {
        public string name = "";
        public Guid guid = Guid.NewGuid();
        public double?[] props;
        public Karamba.Materials.FemMaterial material;
        public double _height;

        public double getHeight()
        {
            return _height;
        }
    }

    public class CroSec_I : CroSec
    {
        public double uf_width;
        public double uf_thick;
        public double w_thick;
        public double fillet_r;
    }

    public class CroSec_Box : CroSec_I
    {
    }

    public class CroSec_Trapezoid : CroSec_I
    {
        public double lf_width;
    }

    public class CroSec_Circle : CroSec
    {
        public double _thick;

        public double getThickness()
        {
            return _thick;
        }
    }

    public class CroSec_Shell : CroSec
    {
    }

    public class CroSec_Spring : CroSec
    {
    }
}
