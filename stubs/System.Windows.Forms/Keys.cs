// Stand-in for the WinForms assembly, which does not load on Linux: the tests only need the Keys
// enum that InitConfig names (None, and N as the latest-note default; values are the Win32
// virtual-key codes). The program itself builds against the real WinForms.
namespace System.Windows.Forms;

public enum Keys { None = 0, N = 78 }
