// Stand-in for Karamba3D (Karamba): assembly identity, version 2.2 under Karamba's assembly Guid, so that ZenviNia's detection finds it once loaded, written for ZenviNia's calls.
[assembly: System.Runtime.InteropServices.Guid("bc862cda-098e-4d35-b817-d7a4f8ff0e3d")]
[assembly: System.Reflection.AssemblyVersion("2.2.0.0")]
