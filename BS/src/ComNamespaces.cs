// The COM type libraries the plug-in names in using directives; no type of them is used.
namespace XpTel3Lib { }
namespace TelLib2 { }
