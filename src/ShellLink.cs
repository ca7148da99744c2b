using System.Runtime.InteropServices;

static partial class DesktopShortcut{
 /// <summary>
 /// The Windows shell's link object. Create and Verify cast it to IShellLinkW and IPersistFile.
 /// </summary>
 [ComImport,Guid("00021401-0000-0000-C000-000000000046")]class ShellLink{}
}
