// Stand-in for HWND__, the native window type of the Windows headers; c_UtilLib only casts pointers to it.
namespace SSPConnectorManagerLib
{
    public struct HWND__
    {
    }
}
