// Stand-in for TestStand (NI's product): a [ComImport] base class that makes EngineClass a COM object to Mono,
// so Marshal.FinalReleaseComObject accepts it (EngineClass registers the creation callback Mono needs). Assembled with ilasm when the API stand-in builds.
.assembly extern mscorlib {}
.assembly NationalInstruments.TestStand.Interop.ComObject {}
.module NationalInstruments.TestStand.Interop.ComObject.dll
.class public auto ansi import NationalInstruments.TestStand.Interop.API.ComObject extends [mscorlib]System.Object
{
  .custom instance void [mscorlib]System.Runtime.InteropServices.GuidAttribute::.ctor(string) = ( 01 00 24 33 31 37 33 35 36 35 30 2D 34 32 38 34 2D 34 38 39 35 2D 38 46 38 36 2D 32 37 31 44 45 41 46 34 31 46 30 45 00 00 )
  .method public hidebysig specialname rtspecialname instance void .ctor() cil managed
  {
    ldarg.0
    call instance void [mscorlib]System.Object::.ctor()
    ret
  }
}
