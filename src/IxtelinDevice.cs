using System.Xml.Linq;

namespace Ixtelin.ActionService
{
    /// <summary>
    /// A device that an update module targets: its device id, firmware major version and vendor id.
    /// </summary>
    public class IxtelinDevice : IIxtelinSerializable
    {
        public IxtelinDevice(uint deviceId, byte firmwareMajor, uint vendorId)
        {
            DeviceId = deviceId;
            FirmwareMajor = firmwareMajor;
            VendorId = vendorId;
        }

        /// <summary>
        /// Reads the element that Serialize writes; a missing child throws.
        /// </summary>
        public IxtelinDevice(XElement element)
        {
            DeviceId = (uint)element.Element("DeviceId");
            FirmwareMajor = byte.Parse((string)element.Element("FirmwareMajor"));
            VendorId = (uint)element.Element("VendorId");
        }

        public uint DeviceId { get; private set; }

        public byte FirmwareMajor { get; private set; }

        public uint VendorId { get; private set; }

        public XElement Serialize()
        {
            return new XElement("IxtelinDevice",
                new XElement("DeviceId", DeviceId),
                new XElement("FirmwareMajor", FirmwareMajor),
                new XElement("VendorId", VendorId));
        }
    }
}
