/*
 * Maps a reporting year to the ILstbSending class built for it, passing the raw submission string
 * through unchanged. Each year from 2009 to 2025 has its own case, and any other year falls to the
 * default branch and throws. The class for each year is constructed immediately, so its providers
 * are created during this call.
 */
using Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;
using System;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
    public static class LstbSendingFactory
    {
        public static ILstbSending Generate(string lstbSending, int year)
        {
            // Classes for years up to 2015 rest on the V2009 provider alone, while later years add
            // a Storno provider; supporting a new year needs both a new class and a new case here.
            switch(year)
            {
                case 2009:
                    return new LstbSending2009(lstbSending);
                case 2010:
                    return new LstbSending2010(lstbSending);
                case 2011:
                    return new LstbSending2011(lstbSending);
                case 2012:
                    return new LstbSending2012(lstbSending);
                case 2013:
                    return new LstbSending2013(lstbSending);
                case 2014:
                    return new LstbSending2014(lstbSending);
                case 2015:
                    return new LstbSending2015(lstbSending);
                case 2016:
                    return new LstbSending2016(lstbSending);
                case 2017:
                    return new LstbSending2017(lstbSending);
                case 2018:
                    return new LstbSending2018(lstbSending);
                case 2019:
                    return new LstbSending2019(lstbSending);
                case 2020:
                    return new LstbSending2020(lstbSending);
                case 2021:
                    return new LstbSending2021(lstbSending);
                case 2022:
                    return new LstbSending2022(lstbSending);
                case 2023:
                    return new LstbSending2023(lstbSending);
                case 2024:
                    return new LstbSending2024(lstbSending);
                case 2025:
                    return new LstbSending2025(lstbSending);
                default:
                    // For example, year 2026 produces a NotImplementedException whose message
                    // names LstbSending2026 and the former LstbSending2025, together with a
                    // relative source path.
                    throw new NotImplementedException($"..\\Projects\\Components\\Elster\\Dev\\Common\\Src\\Core\\ElsterInternals\\ElsterInternals\\TaxDataAccess\\Lstb\\LstbSending{year} for Year {year} ist not yet implemented, while the former LstbSending{year - 1} is implemented properly.");
            }
        }
    }
}
