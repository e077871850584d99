// Rhino reconoce el plug-in por el Guid de su ensamblado.
[assembly: System.Runtime.InteropServices.Guid("5b0e7c1a-3f4d-4e8a-9c62-2d7f1a9e4b35")]
