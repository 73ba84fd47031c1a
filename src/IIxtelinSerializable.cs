using System.Xml.Linq;

namespace Ixtelin.ActionService
{
    /// <summary>
    /// A type that writes itself to an XML element, which its XElement constructor reads back.
    /// </summary>
    public interface IIxtelinSerializable
    {
        XElement Serialize();
    }
}
