/*
 * Holds a provider's name, street, zip code, city, phone and email, read from and written as one
 * semicolon-separated string. Create reads the fields by position and ToString joins them in the
 * same order. The getters turn null into an empty string, so Create("A;B").ToString() gives
 * "A;B;;;;". Equals and GetHashCode both go through those getters, so the two stay consistent.
 */
using System.Linq;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public class ProviderInfo : IProviderInfo
    {
        private string _name;
        private string _street;
        private string _zipCode;
        private string _city;
        private string _phoneNumber;
        private string _email;
        public static ProviderInfo Create(string providerInfo)
        {
            // A null argument fails here, before any object is built. Split always returns at
            // least one part, so an empty string gives one empty Name.
            var createParams = providerInfo.Split(';');

            // Parts are taken by index, so "N;S;Z;C" leaves phone and email empty, and parts after
            // the sixth are dropped. A ';' inside a value moves every later field one place.
            return new ProviderInfo
            {
                Name = createParams.Any() ? createParams[0] : string.Empty,
                Street = createParams.Length > 1 ? createParams[1] : string.Empty,
                ZipCode = createParams.Length > 2 ? createParams[2] : string.Empty,
                City = createParams.Length > 3 ? createParams[3] : string.Empty,
                PhoneNumber = createParams.Length > 4 ? createParams[4] : string.Empty,
                Email = createParams.Length > 5 ? createParams[5] : string.Empty
            };
        }

        /// <summary>
        /// All backing fields stay null, which the getters report as empty strings, so IsEmpty
        /// returns true.
        /// </summary>
        public static ProviderInfo CreateEmpty()
        {
            return new ProviderInfo();
        }

        public override string ToString()
        {
            // Always writes six fields and five separators, in the order Create reads them, so the
            // output parses back into an equal object.
            return string.Join(";", Name, Street, ZipCode, City, PhoneNumber, Email);
        }

        public bool IsEmpty()
        {
            // The getters never return null, so each check only tests for an empty string.
            return string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(Street) &&
                   string.IsNullOrEmpty(ZipCode) && string.IsNullOrEmpty(City) &&
                   string.IsNullOrEmpty(PhoneNumber) && string.IsNullOrEmpty(Email);
        }

        public override bool Equals(object other)
        {
            var providerInfo = other as ProviderInfo;

            // Null or any other type gives false. Because providerInfo is typed ProviderInfo, this
            // call resolves to the protected overload below.
            return providerInfo != null && Equals(providerInfo);
        }

        protected bool Equals(ProviderInfo other)
        {
            // The values are compared through the getters and string.Equals compares them
            // ordinally. A null field and an empty field are therefore equal.
            return string.Equals(Name, other.Name) &&
                   string.Equals(Street, other.Street) &&
                   string.Equals(ZipCode, other.ZipCode) &&
                   string.Equals(City, other.City) &&
                   string.Equals(PhoneNumber, other.PhoneNumber) &&
                   string.Equals(Email, other.Email);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiplications by 397 wrap on overflow instead of throwing.
            unchecked
            {
                // The getters never yield null, so empty and null fields both hash as the empty
                // string, which matches Equals.
                int hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Street != null ? Street.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (ZipCode != null ? ZipCode.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (City != null ? City.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (PhoneNumber != null ? PhoneNumber.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Email != null ? Email.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name
        {
            get
            {
                // Null or empty both return string.Empty, so callers never see null.
                if (!string.IsNullOrEmpty(_name))
                    return _name;

                return string.Empty;
            }
            set { _name = value; }
        }

        /// <summary>
        /// Gets or sets the street.
        /// </summary>
        public string Street
        {
            get
            {
                if (!string.IsNullOrEmpty(_street))
                    return _street;

                return string.Empty;
            }
            set { _street = value; }
        }

        /// <summary>
        /// Gets or sets the zip code.
        /// </summary>
        public string ZipCode
        {
            get
            {
                if (!string.IsNullOrEmpty(_zipCode))
                    return _zipCode;

                return string.Empty;
            }
            set { _zipCode = value; }
        }

        /// <summary>
        /// Gets or sets the city.
        /// </summary>
        public string City
        {
            get
            {
                if (!string.IsNullOrEmpty(_city))
                    return _city;

                return string.Empty;
            }
            set { _city = value; }
        }

        /// <summary>
        /// Gets or sets the email.
        /// </summary>
        public string Email
        {
            get
            {
                if (!string.IsNullOrEmpty(_email))
                    return _email;

                return string.Empty;
            }
            set { _email = value; }
        }

        /// <summary>
        /// Gets or sets the phone number.
        /// </summary>
        public string PhoneNumber
        {
            get
            {
                if (!string.IsNullOrEmpty(_phoneNumber))
                    return _phoneNumber;

                return string.Empty;
            }
            set { _phoneNumber = value; }
        }
    }
}
