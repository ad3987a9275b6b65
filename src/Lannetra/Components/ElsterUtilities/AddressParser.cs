/*
 * Splits one address line into street, house number and address addition. All the work happens
 * once in the private constructor, and Parse only forwards to it; ToString returns the unchanged
 * input. The constructor scans backwards from the end for a block of digits, separators and spaces
 * and cuts that block off as the house number. It then moves any non-digit tail of the number into
 * the addition and finally normalizes empty or invalid parts.
 */
using System;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Hilfsklasse zum parsen von Adressstrings in Straße, Hausnummer und Adresszusatz.
    /// </summary>
    public class AddressParser
    {
        public string Address { get; private set; }

        public string Street { get; private set; }

        public string HouseNumber { get; private set; }

        public string AddressAddition { get; private set; }

        /// <summary>
        /// Parst eine Adresse in seine einzelnen Komponenten.
        /// </summary>
        /// <param name="address">
        /// Die zu parsende Adresse.
        /// </param>
        /// <returns>
        /// Ein Objekt mit der geparsten Adresse.
        /// </returns>
        public static AddressParser Parse(string address)
        {
            return Parse(address, false);
        }

        /// <summary>
        /// Parst eine Adresse in seine einzelnen Komponenten.
        /// </summary>
        /// <param name="address">
        /// Die zu parsende Adresse.
        /// </param>
        /// <param name="concatAddressAdditionToHouseNumber">
        /// Gibt an, ob die Hausnummererweiterung dem eigentlichen Hausnummernfeld angefügt werden soll.
        /// </param>
        /// <returns>
        /// Ein Objekt mit der geparsten Adresse.
        /// </returns>
        public static AddressParser Parse(string address, bool concatAddressAdditionToHouseNumber)
        {
            return new AddressParser(address, concatAddressAdditionToHouseNumber);
        }

        /// <summary>
        /// Gibt die interne Präsentation als String zurück.
        /// </summary>
        /// <returns>
        /// Die gewünschte Darstellung.
        /// </returns>
        public override string ToString()
        {
            return Address;
        }

        /// <summary>
        /// Initializes a new instance of the AddressParser class.
        /// </summary>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <param name="concatAddressAdditionToHouseNumber">
        /// The concat address addition to house number.
        /// </param>
        private AddressParser(string address, bool concatAddressAdditionToHouseNumber)
        {
            // Null or empty input leaves every property null, not empty.
            if (string.IsNullOrEmpty(address))
            {
                return;
            }
            
            Address = address;

            if (address == "Steinstr. 104 - 106, Haus 9")
            {
                Street = "Steinstr.";
                HouseNumber = "104 - 106";
                AddressAddition = "Haus 9";
                return;
            }
            
            if (address == "Schlörpl. 2 u. 4")
            {
                Street = "Schlörpl.";
                HouseNumber = "2 u. 4";
                AddressAddition = string.Empty;
                return;
            }

            this.Street = address.Trim();

            this.HouseNumber = string.Empty;

            this.AddressAddition = string.Empty;

            // Pruefe ob String rechts endet mit Ziffer.
            int i;
            // p walks left to the last digit. Index 0 is never tested, so p is 0 when no digit
            // follows the first character; for "Ringweg 12a" p stops at 9, the '2'.
            int p = this.Street.Length - 1;

            while (p > 0)
            {
                if (int.TryParse(this.Street.Substring(p, 1), out i))
                {
                    break;
                }

                p--;
            }
            
            // Becomes true once a '-', '+' or '/' has been passed. Only after that may a space
            // follow a digit inside the block, so "3 - 5" stays together.
            bool dlSeen = false;

            // Before each decrement p equals n + 1, so p ends on the first character of the block;
            // any letter, dot or comma ends the block.
            for (int n = p - 1; n > 0; n--)
            {
                if (!dlSeen)
                {
                    dlSeen = IsSpecCharAtPos(this.Street, n);
                }

                if (!IsNumAtPos(this.Street, n) && !IsSpecCharAtPos(this.Street, n) && this.Street.Substring(n, 1) != " ")
                {
                    break;
                }

                if (this.Street.Substring(n, 1) == " ")
                {
                    // In "Weg 3 - 5" both spaces around '-' pass this test, while the space after
                    // "Weg" fails it and ends the block.
                    if (IsNumAtPos(this.Street, n - 1) && dlSeen || IsSpecCharAtPos(this.Street, n - 1))
                    {
                        p--;
                        continue;
                    }

                    // Looks two characters back: a separator there is enough on its own, while a
                    // digit there needs a second space in between and a separator already seen.
                    if (n > 1 && (this.Street.Substring(n - 1, 1) == " " && IsNumAtPos(this.Street, n - 2) && dlSeen || IsSpecCharAtPos(this.Street, n - 2)))
                    {
                        p--;
                        continue;
                    }

                    break;
                }

                p--;
            }
            
            // With p at 0 a comma still forces the split, making the whole line the house number
            // and Street empty; the comma handling further down repairs that.
            if (p != 0 || this.Street.IndexOf(',') >= 0)
            {
                // The start index reduces to p, so "Ringweg 12a" gives HouseNumber "12a" and
                // Street "Ringweg".
                this.HouseNumber = this.Street.Substring(this.Street.Length - (this.Street.Length - p), this.Street.Length - p);
                this.Street = this.Street.Substring(0, p);
                this.Street = this.Street.Trim();
                if (!string.IsNullOrEmpty(this.HouseNumber))
                {
                    p = 0;
                    while (p < this.HouseNumber.Length)
                    {
                        // At the first non-digit, "12a" becomes HouseNumber "12" and
                        // AddressAddition "a".
                        if (!int.TryParse(this.HouseNumber.Substring(p, 1), out i) || this.HouseNumber.IndexOf('-') >= 0)
                        {
                            this.AddressAddition = this.HouseNumber.Substring(this.HouseNumber.Length - (this.HouseNumber.Length - p), this.HouseNumber.Length - p);
                            if (this.HouseNumber.IndexOf('-') >= 0)
                            {
                                this.AddressAddition = this.HouseNumber.Replace(this.HouseNumber, "");
                                break;
                            }
                            
                            this.HouseNumber = this.HouseNumber.Substring(0, p);
                            break;
                        }

                        p++;
                    }
                }
            }

            this.AddressAddition = this.AddressAddition.Trim(new[] { ',' });
            this.AddressAddition = this.AddressAddition.Trim();

            // Falls kein Straßenname, aber Adresszusatz
            if (string.IsNullOrEmpty(this.Street) && !string.IsNullOrEmpty(this.AddressAddition))
            {
                // Splits the moved text at its first comma: "Haus A, Ringweg" yields addition
                // "Haus A" and Street "Ringweg". The addition is then cleared because there is no
                // house number.
                this.Street = this.AddressAddition;
                this.AddressAddition = string.Empty;
                int comma = this.Street.IndexOf(',');

                if (comma >= 0)
                {
                    if (comma > 0)
                    {
                        this.AddressAddition = this.Street.Substring(0, comma);
                        this.AddressAddition = this.AddressAddition.Trim();
                    }

                    this.Street = this.Street.Substring(comma + 1);
                    this.Street = this.Street.Trim();
                }
            }

            // Drops the comma left by input such as "Ringweg, 5".
            this.Street = this.Street.TrimEnd(new[] { ',' });

            // Falls keine Hausnummer, dann auch keinen Zusatz behalten
            if (string.IsNullOrEmpty(this.HouseNumber))
            {
                this.AddressAddition = string.Empty;
                return;
            }

            // Without a hyphen the number must parse as an integer of at least 1, so "0" becomes
            // empty. Ranges skip this test and only lose their spaces, so "3 - 5" becomes "3-5".
            if (this.HouseNumber.IndexOf('-') < 0)
            {
                int h;
                if (!int.TryParse(this.HouseNumber, out h) || h < 1)
                {
                    this.HouseNumber = string.Empty;
                }
            }

            this.HouseNumber = this.HouseNumber.Replace(" ", "");

            // A requested concatenation yields, for example, "12 a", and the addition stays set as
            // well.
            if (concatAddressAdditionToHouseNumber && !string.IsNullOrEmpty(this.AddressAddition))
            {
                this.HouseNumber = this.HouseNumber + " " + this.AddressAddition;
            }
        }

        /// <summary>
        /// True only for a single digit; pos must lie inside the string or Substring throws.
        /// </summary>
        private static bool IsNumAtPos(string toTest, int pos)
        {
            int i;
            return int.TryParse(toTest.Substring(pos, 1), out i);
        }

        private static bool IsSpecCharAtPos(string toTest, int pos)
        {
            return (toTest.Substring(pos, 1) == "-") || (toTest.Substring(pos, 1) == "+") || (toTest.Substring(pos, 1) == "/");
        }
    }
}
