// MAMEPostProcessings: the program's native library of MAME post-processing routines.
// NeoBuilder calls check_runtime_installed() first: it returns when this library and
// the C++ runtime it is built against load.

extern "C" void check_runtime_installed()
{
}
