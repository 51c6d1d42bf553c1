// Autodesk.AutoCAD.Runtime also declares an Exception; a bare Exception in this assembly means the
// BCL one, as in the files that import both namespaces.
global using Exception = System.Exception;
