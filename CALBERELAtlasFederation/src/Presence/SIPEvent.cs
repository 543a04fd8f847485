/*
 * Serves as the base type for SIP event bodies. Load and ToXmlText throw NotSupportedException
 * unless a subclass such as SIPEventPresence overrides them.
 */
namespace CALBEREL.Atlas.Federation.Presence
{
    public class SIPEvent
    {
        public SIPEvent()
        {
        }

        public virtual void Load(string a_presenceXmlStr)
        {
            throw new System.NotSupportedException();
        }

        public virtual string ToXmlText()
        {
            throw new System.NotSupportedException();
        }
    }
}
