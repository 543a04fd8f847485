namespace CALBEREL.Atlas.ClientConfig
{
    public enum CCServerSectionType
    {
        Contacts
    }

    /// <summary>The client configuration manager: tells connected clients that a section of their configuration changed.</summary>
    public interface IATCCSrvManager
    {
        void FireOnSectionChanged(CCServerSectionType a_section);
    }
}

namespace CALBEREL.Atlas.ClientConfig.Server.ExportEntities
{
    internal static class NamespaceMarker { }
}
