/*
 * xUnit tests for the ELSTER helper utilities: converting tax numbers between the classic and
 * federal formats, reading tax types from strings, cleaning text for ERiC, parsing provider info,
 * reading the data directory, and natural-order string comparison. Each test calls static or
 * freshly built helpers, and no test relies on another.
 */
using System;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterUtilities;
using Xunit;

namespace Elster.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void FederalTaxNumberIsBuiltFromClassicNumberAndBack()
        {
            // Bavarian classic number 181/815/08155 is federal number 9181081508155.
            var federal = TaxNumber.GetFederalTaxNumber("18181508155", FederalState.BY);
            Assert.Equal("9181081508155", federal);
            Assert.Equal(FederalState.BY, TaxNumber.GetFederalState(federal));
            // Converting back with the same state must give the original classic input unchanged.
            Assert.Equal("18181508155", TaxNumber.GetClassicTaxNumber(federal, FederalState.BY));
            // Saxony-Anhalt office 3101 is not taken for Saarland.
            Assert.Equal(FederalState.ST, TaxNumber.GetFederalState(TaxNumber.GetFederalTaxNumber("10112345678", FederalState.ST)));
        }

        [Fact]
        public void InvalidTaxNumberGivesNoFederalNumber()
        {
            // Input that is too short gives null rather than throwing.
            Assert.Null(TaxNumber.GetFederalTaxNumber("12", FederalState.BY));
            Assert.Equal(FederalState.Default, TaxNumber.GetFederalState("0000000000000"));
        }

        [Fact]
        public void FederalStateIdFromTheHostIsParsedToItsState()
        {
            // The host passes numeric ELSTER state ids; 9 is Nordrhein-Westfalen.
            Assert.Equal("5133081508159", new TaxTypeIdent().GetFederalTaxNumber("13381508159", 9));
        }

        [Theory]
        [InlineData("UStVA", ElsterTaxType.Ustva)]
        [InlineData("LStB", ElsterTaxType.Lohnsteuerbescheinigung)]
        [InlineData("ustva", ElsterTaxType.Undefined)]
        public void TaxTypeIsReadFromItsString(string text, ElsterTaxType expected)
        {
            Assert.Equal(expected, TaxTypeIdent.GetTaxTypeFromTaxTypeString(text));
        }

        [Fact]
        public void EricStringDropsInvalidCharacters()
        {
            // Some characters are replaced by a similar one (the middle dot becomes a period and ©
            // becomes C), while others, such as °, are removed.
            Assert.Equal("Mueller. C 5", StringUtil.GetValidEricString("Mueller· © 5°"));
        }

        [Fact]
        public void ProviderInfoRoundTripsItsFields()
        {
            // Fields are separated by semicolons; the third is the zip code and the sixth the
            // email, and ToString joins them again in the same order.
            var info = ProviderInfo.Create("Firma;Weg 1;12345;Ort;0123;a@b.de");
            Assert.Equal("12345", info.ZipCode);
            Assert.Equal("a@b.de", info.Email);
            Assert.Equal("Firma;Weg 1;12345;Ort;0123;a@b.de", info.ToString());
            Assert.True(ProviderInfo.CreateEmpty().IsEmpty());
        }

        [Fact]
        public void DataDirectoryIsReadFromTheInstallSettings()
        {
            // This test depends on the install settings prepared by the test environment.
            Assert.Equal(TestEnvironment.DataDir, Options.ElsterDataDir);
        }

        [Fact]
        public void LogicalComparerOrdersNumbersByValue()
        {
            var comparer = new LogicalStringComparer(false);
            // Digit runs compare by value, so 2 sorts before 10 even though "1" sorts before "2"
            // as text.
            Assert.True(comparer.Compare("file2", "file10") < 0);
            // Here 10 is greater than 9, and the capital F does not decide the order.
            Assert.True(comparer.Compare("File10", "file9") > 0);
            // Null and the empty string compare as equal.
            Assert.Equal(0, comparer.Compare(null, ""));
        }
    }
}
