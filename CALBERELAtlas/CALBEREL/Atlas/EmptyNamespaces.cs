// Namespaces that the modules import but from which they use nothing.
namespace CALBEREL.Atlas.EnhancedPresence.V1 { internal static class NamespaceMarker { } }
namespace CALBEREL.Atlas.ATData.AtlasJson { internal static class NamespaceMarker { } }
namespace CALBEREL.Atlas.Util { internal static class NamespaceMarker { } }
namespace CALBEREL.Atlas.UserLanguage { internal static class NamespaceMarker { } }
namespace CALBEREL.Atlas.Log.Classes { internal static class NamespaceMarker { } }
namespace CALBEREL.Atlas.SDK.CltData.Desktop { internal static class NamespaceMarker { } }
namespace CALBEREL.AtPhone.SDK.CltCommon.Bl { internal static class NamespaceMarker { } }
namespace SwxMessages { internal static class NamespaceMarker { } }
namespace SwxSupport { internal static class NamespaceMarker { } }
