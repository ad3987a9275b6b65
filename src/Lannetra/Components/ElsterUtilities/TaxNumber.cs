/*
 * Converts tax numbers between a 13-digit federal form and the shorter per-state classic form, and
 * flags numbers set aside for testing. The factory methods remove spaces and derive the missing
 * form through GetClassicTaxNumber or GetFederalTaxNumber. They return null when the input is
 * null, empty, of the wrong length or of an unknown state. GetFederalState reads the state from
 * the leading digits of a federal number, and GetFederalStateNumber supplies the prefix written
 * when one is built. Each instance is fixed after creation and holds both forms, its state and two
 * test flags. Those flags come from a fixed list of classic numbers per state and a fixed set of
 * four-digit leading values.
 */
using System;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.ElsterUtilities
{
    public class TaxNumber
    {
        /// <summary>
        /// Cutting rule that GetClassicTaxNumber applies to a 13-digit number, chosen per state by
        /// GetTaxNumberType. A keeps 2 leading and 8 trailing digits, and B keeps 3 leading and 8
        /// trailing. C is A with its first digit replaced by 0, and D is A with a 0 prepended.
        /// </summary>
        private enum FederalStateTaxNumberType
        {
            A,
            B,
            C,
            D
        }

        /// <summary>
        /// Always 13 characters on a created instance: Create(string) requires that length, and
        /// GetFederalTaxNumber builds 2+2+1+8 or 1+3+1+8 digits.
        /// </summary>
        public string FederalTaxNumber { get; private set; }

        /// <summary>
        /// In Create(string) this is derived from the federal form. In Create(string, FederalState)
        /// it is kept as passed, minus spaces. So the same BB number can be stored as "04812345678"
        /// by one factory and as "4812345678" by the other, and the test-number lookup matches only
        /// the stored spelling.
        /// </summary>
        public string ClassicTaxNumber { get; private set; }

        /// <summary>
        /// Never Default on a created instance, because both factories reject that value before
        /// building anything.
        /// </summary>
        public FederalState FederalState { get; private set; }

        /// <summary>
        /// Computed on every read from the two flags below rather than stored separately.
        /// </summary>
        public bool OnlyForTest
        {
            get { return IsForTestTaxOffice || IsTestTaxNumber; }
        }

        /// <summary>
        /// Both flags are set once inside the factories: this one from the federal form and
        /// IsTestTaxNumber from the classic form.
        /// </summary>
        public bool IsForTestTaxOffice { get; private set; }

        public bool IsTestTaxNumber { get; private set; }

        /// <summary>
        /// Private so that instances come only from the static factories, which check the input
        /// before the private-set properties are assigned.
        /// </summary>
        private TaxNumber()
        {
        }

        /// <summary>
        /// Accepts either form. After removing spaces, a 13-character input goes to Create(string),
        /// and federalState is then only checked for being non-empty. Any other length needs
        /// federalState to parse as a FederalState through Enum.TryParse, which matches member
        /// names case-sensitively. Example: "28 93 0 12345678" becomes "2893012345678" and is
        /// handled as a federal number.
        /// </summary>
        public static TaxNumber CreateFromAny(string taxNumber, string federalState)
        {
            if (taxNumber == null)
            {
                return null;
            }

            // Only plain spaces are removed; tabs or other separators stay in the string and
            // change its length.
            taxNumber = taxNumber.Replace(" ", string.Empty);
            // An input made only of spaces becomes empty here and is rejected along with a missing
            // state.
            if (string.IsNullOrEmpty(taxNumber) || string.IsNullOrEmpty(federalState))
            {
                return null;
            }
            // Length 13 alone decides that the input is in federal form; the state text passed in
            // is then not parsed.
            if (taxNumber.Length == 13)
            {
                return Create(taxNumber);
            }
            FederalState state;
            if (Enum.TryParse(federalState, out state))
            {
                return Create(taxNumber, state);
            }
            return null;
        }

        /// <summary>
        /// Builds from the federal form. The state comes from the leading digits, the classic form
        /// is cut out by that state's rule, and both test flags are computed. Any length other than
        /// 13 after removing spaces gives null.
        /// </summary>
        public static TaxNumber Create(string federalTaxNumber)
        {
            if (federalTaxNumber == null)
            {
                return null;
            }

            federalTaxNumber = federalTaxNumber.Replace(" ", string.Empty);
            if (string.IsNullOrEmpty(federalTaxNumber))
            {
                return null;
            }
            if (federalTaxNumber.Length != 13)
            {
                return null;
            }

            // The length check above keeps GetFederalState's Substring(0, 2) in range. A prefix it
            // does not know gives Default, which is rejected below.
            var federalState = GetFederalState(federalTaxNumber);

            if (federalState == FederalState.Default)
            {
                return null;
            }

            var classicTaxNr = GetClassicTaxNumber(federalTaxNumber, federalState);
            // With 13 digits and a known state, GetClassicTaxNumber yields a non-empty string, so
            // this only guards against the Default branch.
            if (string.IsNullOrEmpty(classicTaxNr))
            {
                return null;
            }
            return new TaxNumber
                {
                    FederalTaxNumber = federalTaxNumber,
                    ClassicTaxNumber = classicTaxNr,
                    FederalState = federalState,
                    IsTestTaxNumber = IsTestTaxNumberEx(classicTaxNr, federalState),
                    IsForTestTaxOffice = IsForTestTaxOfficeEx(federalTaxNumber)
                };
        }

        /// <summary>
        /// Builds from a classic number and its state. Default is refused before any work is done.
        /// Input shorter than 8 characters makes GetFederalTaxNumber return null, so this returns
        /// null as well.
        /// </summary>
        public static TaxNumber Create(string classicTaxNumber, FederalState state)
        {
            if (classicTaxNumber == null || state == FederalState.Default)
            {
                return null;
            }

            classicTaxNumber = classicTaxNumber.Replace(" ", string.Empty);
            if (string.IsNullOrEmpty(classicTaxNumber))
            {
                return null;
            }
            // Example for BW: "9312345678" becomes "28" + "93" + "0" + "12345678" =
            // "2893012345678".
            var federalTaxNr = GetFederalTaxNumber(classicTaxNumber, state);
            if (string.IsNullOrEmpty(federalTaxNr))
            {
                return null;
            }
            return new TaxNumber
                {
                    FederalTaxNumber = federalTaxNr,
                    ClassicTaxNumber = classicTaxNumber,
                    FederalState = state,
                    IsTestTaxNumber = IsTestTaxNumberEx(classicTaxNumber, state),
                    IsForTestTaxOffice = IsForTestTaxOfficeEx(federalTaxNr)
                };
        }

        /// <summary>
        /// Reverses GetFederalTaxNumber by taking the tail of the federal number and dropping the 0
        /// that was inserted at a fixed position. Rules A, C and D need at least 11 characters and
        /// rule B at least 12; shorter input throws from Substring. Default returns empty so that
        /// callers can test the result with IsNullOrEmpty.
        /// </summary>
        public static string GetClassicTaxNumber(string federalTaxNumber, FederalState state)
        {
            if (state == FederalState.Default)
            {
                return string.Empty;
            }

            string classicTaxNr;
            switch (GetTaxNumberType(state))
            {
                // The last 11 digits are 2 digits, the inserted 0 and 8 more, so joining the first
                // 2 with the last 8 removes the 0. Example: "2893012345678" gives "93012345678",
                // then "9312345678".
                case FederalStateTaxNumberType.A:
                    classicTaxNr = federalTaxNumber.Substring(federalTaxNumber.Length - 11);
                    classicTaxNr = classicTaxNr.Substring(0, 2) + classicTaxNr.Substring(classicTaxNr.Length - 8);
                    break;
                // Taking 12 digits includes the last digit of a two-digit prefix, or just the
                // digits after the one-digit prefix for BY and NW. Example for BB: "3048012345678"
                // gives "048012345678", then "048" + "12345678" = "04812345678", which is 11
                // digits.
                case FederalStateTaxNumberType.B:
                    classicTaxNr = federalTaxNumber.Substring(federalTaxNumber.Length - 12);
                    classicTaxNr = classicTaxNr.Substring(0, 3) + classicTaxNr.Substring(classicTaxNr.Length - 8);
                    break;
                // Same cut as A, then the first of the 10 digits is replaced by 0. Example:
                // "2614012345678" gives "1412345678", then "0" + "412345678" = "0412345678".
                case FederalStateTaxNumberType.C:
                    classicTaxNr = federalTaxNumber.Substring(federalTaxNumber.Length - 11);
                    classicTaxNr = classicTaxNr.Substring(0, 2) + classicTaxNr.Substring(classicTaxNr.Length - 8);
                    classicTaxNr = "0" + classicTaxNr.Substring(classicTaxNr.Length - 9);
                    break;
                // Same cut as A with a 0 prepended, giving 11 digits. Example: "1093012345678"
                // gives "9312345678", then "09312345678". GetFederalTaxNumber strips that leading
                // 0 again.
                case FederalStateTaxNumberType.D:
                    classicTaxNr = federalTaxNumber.Substring(federalTaxNumber.Length - 11);
                    classicTaxNr = classicTaxNr.Substring(0, 2) + classicTaxNr.Substring(classicTaxNr.Length - 8);
                    classicTaxNr = "0" + classicTaxNr;
                    break;
                default:
                    // GetTaxNumberType returns only A to D or throws itself, so this branch is not
                    // reached for its results.
                    throw new ArgumentOutOfRangeException();
            }
            return classicTaxNr;
        }

        /// <summary>
        /// Compares the classic form, exactly as stored, against a fixed list per state. State and
        /// string must both match. The same digits under another state, or the same number written
        /// with or without its leading digit, give false. Each check is independent, so their order
        /// does not affect the result.
        /// </summary>
        public static bool IsTestTaxNumberEx(string classicTaxNumber, FederalState state)
        {
            //Test BE
            if (state == FederalState.BE && classicTaxNumber == "1320261407")
            {
                return true;
            }
            //Test BB
            if (state == FederalState.BB && classicTaxNumber == "09811111101")
            {
                return true;
            }
            if (state == FederalState.BB && classicTaxNumber == "09813833333")
            {
                return true;
            }
            if (state == FederalState.BB && classicTaxNumber == "09815099998")
            {
                return true;
            }
            //Test HH
            if (state == FederalState.HH && classicTaxNumber == "0825905731")
            {
                return true;
            }
            if (state == FederalState.HH && classicTaxNumber == "2517513086")
            {
                return true;
            }
            if (state == FederalState.HH && classicTaxNumber == "2518514086")
            {
                return true;
            }
            //Test HE
            if (state == FederalState.HE && classicTaxNumber == "0320400127")
            {
                return true;
            }
            if (state == FederalState.HE && classicTaxNumber == "0320400231")
            {
                return true;
            }
            if (state == FederalState.HE && classicTaxNumber == "0420400172")
            {
                return true;
            }
            //Test NW
            if (state == FederalState.NW && classicTaxNumber == "40001231236")
            {
                return true;
            }
            if (state == FederalState.NW && classicTaxNumber == "50001231239")
            {
                return true;
            }
            if (state == FederalState.NW && classicTaxNumber == "60001231231")
            {
                return true;
            }
            //Test RP
            if (state == FederalState.RP && classicTaxNumber == "0199999995")
            {
                return true;
            }
            if (state == FederalState.RP && classicTaxNumber == "0299999993")
            {
                return true;
            }
            if (state == FederalState.RP && classicTaxNumber == "0699999994")
            {
                return true;
            }
            //Test SL
            if (state == FederalState.SL && classicTaxNumber == "09810501240")
            {
                return true;
            }
            if (state == FederalState.SL && classicTaxNumber == "09810501402")
            {
                return true;
            }
            if (state == FederalState.SL && classicTaxNumber == "09810501518")
            {
                return true;
            }
            //Test SN
            if (state == FederalState.SN && classicTaxNumber == "24820100308")
            {
                return true;
            }
            if (state == FederalState.SN && classicTaxNumber == "24820100316")
            {
                return true;
            }
            //Test ST
            if (state == FederalState.ST && classicTaxNumber == "19625611108")
            {
                return true;
            }
            if (state == FederalState.ST && classicTaxNumber == "19625611116")
            {
                return true;
            }
            if (state == FederalState.ST && classicTaxNumber == "19625611124")
            {
                return true;
            }
            //Test SH
            if (state == FederalState.SH && classicTaxNumber == "1529034996")
            {
                return true;
            }
            if (state == FederalState.SH && classicTaxNumber == "1529210001")
            {
                return true;
            }
            if (state == FederalState.SH && classicTaxNumber == "1600179991")
            {
                return true;
            }
            if (state == FederalState.SH && classicTaxNumber == "1829808852")
            {
                return true;
            }
            //Test TH
            if (state == FederalState.TH && classicTaxNumber == "19810018006")
            {
                return true;
            }
            if (state == FederalState.TH && classicTaxNumber == "19815010003")
            {
                return true;
            }
            if (state == FederalState.TH && classicTaxNumber == "19822900014")
            {
                return true;
            }
            //Test BY
            if (state == FederalState.BY && classicTaxNumber == "23826070277")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19810010184")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19810010256")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19810010264")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310010")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310029")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310037")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310045")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310053")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310061")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310088")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310096")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310118")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310126")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310193")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310207")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310215")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310223")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310231")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310290")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310339")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310347")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310355")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310363")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310371")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310398")
            {
                return true;
            }
            if (state == FederalState.BY && classicTaxNumber == "19811310401")
            {
                return true;
            }
            //Test BW
            if (state == FederalState.BW && classicTaxNumber == "6300100019")
            {
                return true;
            }
            // Reached when no state-and-number pair matched. This includes Default and the states
            // with no entries at all: HB, MV and ND.
            return false;
        }

        /// <summary>
        /// Reads the first four characters of the federal form. For a two-digit prefix these are
        /// the prefix and the next two digits; for BY and NW they are the prefix and the next
        /// three. It returns true only if that value is in the fixed set below. Example:
        /// "2893012345678" gives 2893, which is not listed, so the result is false.
        /// </summary>
        public static bool IsForTestTaxOfficeEx(string federalTaxNumber)
        {
            // Empty or short input counts as not a test office instead of throwing from Substring.
            if (string.IsNullOrEmpty(federalTaxNumber) || federalTaxNumber.Length < 4)
            {
                return false;
            }
            int filialNr;
            // Leading characters that do not parse as an integer also give false.
            if (!int.TryParse(federalTaxNumber.Substring(0, 4), out filialNr))
            {
                return false;
            }
            // Membership in the listed values is the only test; every other value falls through to
            // false.
            switch (filialNr)
            {
                case 1096:
                case 1097:
                case 1098:
                case 1099:
                case 1140:
                case 1194:
                case 1195:
                case 1196:
                case 1197:
                case 1198:
                case 2138:
                case 2139:
                case 2375:
                case 2376:
                case 2377:
                case 2378:
                case 2379:
                case 2388:
                case 2497:
                case 2653:
                case 2655:
                case 2657:
                case 2658:
                case 2660:
                case 2661:
                case 2662:
                case 2663:
                case 2670:
                case 2678:
                case 2679:
                case 2680:
                case 2681:
                case 2682:
                case 2683:
                case 2684:
                case 2685:
                case 2686:
                case 2687:
                case 2688:
                case 2689:
                case 2690:
                case 2692:
                case 2693:
                case 2694:
                case 2695:
                case 2697:
                case 2698:
                case 2749:
                case 2795:
                case 2796:
                case 2797:
                case 2798:
                case 2799:
                case 2866:
                case 2867:
                case 2868:
                case 2872:
                case 2873:
                case 2875:
                case 3093:
                case 3094:
                case 3096:
                case 3097:
                case 3098:
                case 3196:
                case 3198:
                case 3246:
                case 3247:
                case 3248:
                case 3249:
                case 4097:
                case 4098:
                case 4196:
                case 4197:
                case 4198:
                case 5192:
                case 5400:
                case 5401:
                case 5402:
                case 5403:
                case 5404:
                case 5405:
                case 5406:
                case 5407:
                case 5408:
                case 5409:
                case 5410:
                case 5411:
                case 5412:
                case 5413:
                case 5414:
                case 5415:
                case 5416:
                case 5417:
                case 5418:
                case 5419:
                case 5420:
                case 5421:
                case 5422:
                case 5423:
                case 5424:
                case 5500:
                case 5501:
                case 5502:
                case 5503:
                case 5504:
                case 5505:
                case 5506:
                case 5507:
                case 5508:
                case 5509:
                case 5510:
                case 5511:
                case 5512:
                case 5513:
                case 5514:
                case 5515:
                case 5516:
                case 5517:
                case 5518:
                case 5519:
                case 5600:
                case 5601:
                case 5602:
                case 5603:
                case 5604:
                case 5605:
                case 5606:
                case 5607:
                case 5608:
                case 5609:
                case 5610:
                case 5611:
                case 5612:
                case 5613:
                case 5614:
                case 5615:
                case 5616:
                case 5617:
                case 5618:
                case 5619:
                case 5620:
                case 5621:
                case 5622:
                case 5623:
                case 5624:
                case 9172:
                case 9173:
                case 9179:
                case 9180:
                case 9186:
                case 9197:
                case 9198:
                case 9199:
                case 9282:
                case 9283:
                case 9296:
                case 9299:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Detects the state from the leading digits of a nationwide number. The order of the
        /// checks matters: the one-digit prefixes "9" and "5" are tested before the two-digit
        /// prefixes. A non-empty input shorter than 2 characters throws from Substring.
        /// </summary>
        public static FederalState GetFederalState(string federalTaxNumber)
        {
            if (string.IsNullOrEmpty(federalTaxNumber))
            {
                return FederalState.Default;
            }

            if (federalTaxNumber.Substring(0, 2) == "28")
            {
                return FederalState.BW;
            }

            // A leading 9 is taken as BY whatever the second digit is, matching the one-digit
            // prefix that GetFederalStateNumber writes for BY.
            if (federalTaxNumber.Substring(0, 1) == "9")
            {
                return FederalState.BY;
            }

            if (federalTaxNumber.Substring(0, 2) == "11")
            {
                return FederalState.BE;
            }

            if (federalTaxNumber.Substring(0, 2) == "30")
            {
                return FederalState.BB;
            }

            if (federalTaxNumber.Substring(0, 2) == "24")
            {
                return FederalState.HB;
            }

            if (federalTaxNumber.Substring(0, 2) == "22")
            {
                return FederalState.HH;
            }

            if (federalTaxNumber.Substring(0, 2) == "26")
            {
                return FederalState.HE;
            }

            if (federalTaxNumber.Substring(0, 2) == "40")
            {
                return FederalState.MV;
            }

            if (federalTaxNumber.Substring(0, 2) == "23")
            {
                return FederalState.ND;
            }
            // A leading 5 is taken as NW. No other prefix in this method begins with 5, so the
            // position of this check does not change any result.
            if (federalTaxNumber.Substring(0, 1) == "5")
            {
                return FederalState.NW;
            }
            if (federalTaxNumber.Substring(0, 2) == "27")
            {
                return FederalState.RP;
            }

            // SL is recognized from either 01 or 10, while GetFederalStateNumber always writes 10
            // when a federal number is built.
            if (federalTaxNumber.Substring(0, 2) == "01" ||
                federalTaxNumber.Substring(0, 2) == "10")
            {
                return FederalState.SL;
            }

            if (federalTaxNumber.Substring(0, 2) == "32")
            {
                return FederalState.SN;
            }

            if (federalTaxNumber.Substring(0, 2) == "31")
            {
                return FederalState.ST;
            }

            if (federalTaxNumber.Substring(0, 2) == "21")
            {
                return FederalState.SH;
            }

            if (federalTaxNumber.Substring(0, 2) == "41")
            {
                return FederalState.TH;
            }

            // Prefixes not listed above, for example "12..." or "6...", give Default, which
            // Create(string) treats as invalid.
            return FederalState.Default;
        }

        /// <summary>
        /// Builds the 13-digit form from the state prefix, the leading classic digits, an inserted
        /// 0 and the last 8 classic digits. Type 1 uses 2 leading digits and type 2 uses 3. This
        /// numbering is separate from FederalStateTaxNumberType: only BY and NW are type 2, and
        /// every other state is type 1.
        /// </summary>
        public static string GetFederalTaxNumber(string classicTaxNumber, FederalState state)
        {
            if (string.IsNullOrEmpty(classicTaxNumber))
            {
                return null;
            }

            int taxNumberType;
            switch (state)
            {
                case FederalState.BW:
                    taxNumberType = 1;
                    break;
                case FederalState.BY:
                    taxNumberType = 2;
                    break;
                case FederalState.BE:
                    taxNumberType = 1;
                    break;
                case FederalState.BB:
                    taxNumberType = 1;
                    break;
                case FederalState.HB:
                    taxNumberType = 1;
                    break;
                case FederalState.HH:
                    taxNumberType = 1;
                    break;
                case FederalState.HE:
                    taxNumberType = 1;
                    break;
                case FederalState.MV:
                    taxNumberType = 1;
                    break;
                case FederalState.ND:
                    taxNumberType = 1;
                    break;
                case FederalState.NW:
                    taxNumberType = 2;
                    break;
                case FederalState.RP:
                    taxNumberType = 1;
                    break;
                case FederalState.SL:
                    taxNumberType = 1;
                    break;
                case FederalState.SN:
                    taxNumberType = 1;
                    break;
                case FederalState.ST:
                    taxNumberType = 1;
                    break;
                case FederalState.SH:
                    taxNumberType = 1;
                    break;
                case FederalState.TH:
                    taxNumberType = 1;
                    break;
                // Default leaves before GetFederalStateNumber is called, because that method
                // throws for it.
                case FederalState.Default:
                    return null;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            var classicTaxNumberLength = classicTaxNumber.Length;

            var federalNr = GetFederalStateNumber(state);

            // At least 8 characters are needed for the trailing eight-digit Substring; anything
            // shorter gives null.
            if (classicTaxNumberLength < 8)
            {
                return null;
            }
            string federalTaxNr;
            switch (taxNumberType)
            {
                case 1:
                    // An 11-digit classic number has one leading digit that the federal form does
                    // not hold. It is dropped when it is 0 or the last digit of the state prefix,
                    // for example 0 for BB's 30 or 1 for ST's 31. For states cut with rule B or D,
                    // GetClassicTaxNumber puts that digit back. Example for BB: "04812345678"
                    // becomes "4812345678", then "3048012345678".
                    if (classicTaxNumberLength == 11)
                    {
                        if (classicTaxNumber.Substring(0, 1) == "0" ||
                            classicTaxNumber.Substring(0, 1) == federalNr.Substring(federalNr.Length - 1, 1))
                        {
                            classicTaxNumber = classicTaxNumber.Substring(1, classicTaxNumberLength - 1);
                            classicTaxNumberLength--;
                        }
                    }
                    // Two prefix digits, 2 leading digits, the 0 and 8 trailing digits total 13
                    // when the classic part is 10 digits long.
                    federalTaxNr = federalNr + classicTaxNumber.Substring(0, 2) + "0" + classicTaxNumber.Substring(classicTaxNumberLength - 8, 8);
                    break;
                case 2:
                    // The one-digit prefix and 3 leading digits keep the total at 13. Example for
                    // BY: "18112345678" becomes "9" + "181" + "0" + "12345678" = "9181012345678".
                    federalTaxNr = federalNr + classicTaxNumber.Substring(0, 3) + "0" + classicTaxNumber.Substring(classicTaxNumberLength - 8, 8);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return federalTaxNr;
        }

        /// <summary>
        /// Two-digit code per state. It equals GetFederalStateNumber's prefix for every state
        /// except BY and NW, which give "91" and "51" here instead of "9" and "5". Default gives
        /// null, and values outside the listed members throw.
        /// </summary>
        public static string GetEricFederalStateCode(FederalState state)
        {
            string ericTaxCode;
            switch (state)
            {
                case FederalState.BW:
                    ericTaxCode = "28";
                    break;
                case FederalState.BY:
                    ericTaxCode = "91";
                    break;
                case FederalState.BE:
                    ericTaxCode = "11";
                    break;
                case FederalState.BB:
                    ericTaxCode = "30";
                    break;
                case FederalState.HB:
                    ericTaxCode = "24";
                    break;
                case FederalState.HH:
                    ericTaxCode = "22";
                    break;
                case FederalState.HE:
                    ericTaxCode = "26";
                    break;
                case FederalState.MV:
                    ericTaxCode = "40";
                    break;
                case FederalState.ND:
                    ericTaxCode = "23";
                    break;
                case FederalState.NW:
                    ericTaxCode = "51";
                    break;
                case FederalState.RP:
                    ericTaxCode = "27";
                    break;
                case FederalState.SL:
                    ericTaxCode = "10";
                    break;
                case FederalState.SN:
                    ericTaxCode = "32";
                    break;
                case FederalState.ST:
                    ericTaxCode = "31";
                    break;
                case FederalState.SH:
                    ericTaxCode = "21";
                    break;
                case FederalState.TH:
                    ericTaxCode = "41";
                    break;
                case FederalState.Default:
                    return null;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return ericTaxCode;
        }

        /// <summary>
        /// Picks GetClassicTaxNumber's rule. B applies to BY, BB, MV, NW, SN, ST and TH, C only to
        /// HE, D only to SL, and A to the rest. For BB, MV, SN, ST and TH, rule B yields 11 digits
        /// led by the last prefix digit, which is the digit GetFederalTaxNumber strips. Default
        /// throws, which is why GetClassicTaxNumber checks for it first.
        /// </summary>
        private static FederalStateTaxNumberType GetTaxNumberType(FederalState state)
        {
            switch (state)
            {
                case FederalState.BW:
                    return FederalStateTaxNumberType.A;
                case FederalState.BY:
                    return FederalStateTaxNumberType.B;
                case FederalState.BE:
                    return FederalStateTaxNumberType.A;
                case FederalState.BB:
                    return FederalStateTaxNumberType.B;
                case FederalState.HB:
                    return FederalStateTaxNumberType.A;
                case FederalState.HH:
                    return FederalStateTaxNumberType.A;
                case FederalState.HE:
                    return FederalStateTaxNumberType.C;
                case FederalState.MV:
                    return FederalStateTaxNumberType.B;
                case FederalState.ND:
                    return FederalStateTaxNumberType.A;
                case FederalState.NW:
                    return FederalStateTaxNumberType.B;
                case FederalState.RP:
                    return FederalStateTaxNumberType.A;
                case FederalState.SL:
                    return FederalStateTaxNumberType.D;
                case FederalState.SN:
                    return FederalStateTaxNumberType.B;
                case FederalState.ST:
                    return FederalStateTaxNumberType.B;
                case FederalState.SH:
                    return FederalStateTaxNumberType.A;
                case FederalState.TH:
                    return FederalStateTaxNumberType.B;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Prefix written at the front of the federal form. It is one digit for BY and NW and two
        /// for every other state, leaving 12 or 11 digits for the rest of the number. Default and
        /// undefined values throw, so callers must filter Default first.
        /// </summary>
        private static string GetFederalStateNumber(FederalState state)
        {
            switch (state)
            {
                case FederalState.BW:
                    return "28";
                case FederalState.BY:
                    return "9";
                case FederalState.BE:
                    return "11";
                case FederalState.BB:
                    return "30";
                case FederalState.HB:
                    return "24";
                case FederalState.HH:
                    return "22";
                case FederalState.HE:
                    return "26";
                case FederalState.MV:
                    return "40";
                case FederalState.ND:
                    return "23";
                case FederalState.NW:
                    return "5";
                case FederalState.RP:
                    return "27";
                case FederalState.SL:
                    return "10";
                case FederalState.SN:
                    return "32";
                case FederalState.ST:
                    return "31";
                case FederalState.SH:
                    return "21";
                case FederalState.TH:
                    return "41";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
