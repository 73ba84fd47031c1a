/*
 * Holds a name and hash pair for an endpoint, round-trips it through an EndpointDetails XML
 * element with Name and Hash children, and gives it value equality. Equals compares both fields,
 * while GetHashCode uses only Hash, so equal objects get equal hash codes. The == operator settles
 * null and same-instance cases by reference before delegating to Equals.
 */
using System;
using System.Xml.Linq;

namespace Ixtelin.Updater
{
    using Ixtelin.ActionService;

    public class EndpointDetails : IIxtelinSerializable
    {
        public string Name { get; private set; }

        public string Hash { get; private set; }

        /// <summary>
        /// Leaves both properties null.
        /// </summary>
        public EndpointDetails()
        {
        }

        public EndpointDetails(string name, string hash)
        {
            Name = name;
            Hash = hash;
        }
        public EndpointDetails Clone()
        {
            return new EndpointDetails(Name, Hash);
        }

        public override string ToString()
        {
            return string.Format(@"EndpointDetails: ""Name""=""{0}"", ""Hash""=""{1}""", Name, Hash);
        }

        #region XML Deserialization
        /// <summary>
        /// Expects the document root to be named EndpointDetails and passes that element to the
        /// element constructor.
        /// </summary>
        public EndpointDetails(XDocument doc)
            : this(doc.Element("EndpointDetails"))
        {
        }

        public EndpointDetails(XElement element)
        {
            // The explicit string cast yields null, rather than throwing, when the child element
            // is absent.
            Name = (string)element.Element("Name");
            Hash = (string)element.Element("Hash");
        }
        #endregion

        #region XML Serialization
        public XElement Serialize()
        {
            // A null property is written as an empty element, which reads back as an empty string.
            return new XElement("EndpointDetails",
                new XElement("Name", Name),
                new XElement("Hash", Hash));
        }
        #endregion

        public override int GetHashCode()
        {
            // Two objects that differ only by Name share a hash code but still compare unequal.
            return Hash == null ? 0 : Hash.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null)
            {
                return false;
            }

            // If parameter cannot be cast to EndpointDetails return false.
            EndpointDetails p = obj as EndpointDetails;
            // The object cast makes this a reference null check, so the overloaded == is not
            // re-entered.
            if ((object)p == null)
            {
                return false;
            }

            // Return false if the names differ.
            if (Name != p.Name)
            {
                return false;
            }

            // Return false if the hashes differ.
            if (Hash != p.Hash)
            {
                return false;
            }

            return true;
        }

        public static bool operator ==(EndpointDetails lhs, EndpointDetails rhs)
        {
            // Same instance or both null.
            if ((object)lhs == (object)rhs)
            {
                return true;
            }

            // Object casts keep these checks from calling this operator recursively.
            if ((object)lhs == null || (object)rhs == null)
            {
                return false;
            }

            // Return true if the fields match.
            return lhs.Equals(rhs);
        }

        public static bool operator !=(EndpointDetails lhs, EndpointDetails rhs)
        {
            // Defined through == so the two operators always agree.
            return !(lhs == rhs);
        }
    }
}
