namespace System.Windows.Forms;

public enum Keys { None = 0, N = 78 }
