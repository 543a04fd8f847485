using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("XPhoneServerBackup")]
[assembly: AssemblyProduct("XPhoneServerBackup")]
[assembly: ComVisible(false)]
// Names the machine-wide mutex that keeps the tool to one running instance (Program.Main).
[assembly: Guid("5b0f3c2e-8a41-4d6b-9e57-2c1d7f0a9b63")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("Tests")]
