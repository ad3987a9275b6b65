/*
 * Supplies fixed label texts for rows 17 to 32 of a printed tax form, and reads single values for
 * the print from the wage-tax certificate data in _nutzdaten. The label lookup reads a state code
 * from the BundesLand child of _nodeLxElsa and the tax year from _steuerJahr, then picks the text
 * by row, year and state code. Along the way it overwrites the shared field _nodeWrk. Rows meant
 * to stay blank come back as a single space, while missing data, an unsupported year or an unknown
 * row come back as an empty string, the last two after a modal message box.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
    /// <summary>
    /// Klasse zum Setzen der amtlich vorgeschriebenen Bedruckung
    /// auf das leere formatierte PDF
    /// </summary>
    public partial class ElsterPrint : IElsterPrint20
    {
        /// <summary>
        /// Liefert den jeweiligen Zeilentext auf dem Ausdruck
        /// </summary>
        private string LstAGetZeilenText(int zeile)
        {
            // verschiedene Zeilentexte je nach Bundesland - Bundesland
            // aus Knoten <BundesLand/> lesen
            string bundesland = "";
            // When _nodeLxElsa is null the lookup is skipped and bundesland stays empty, so every
            // state-dependent row falls to its default branch; row 27, for example, then yields "
            // ".
            if (_nodeLxElsa != null)
            {
                // The result goes into the shared field _nodeWrk, replacing whatever it held
                // before, so code reading _nodeWrk after this call sees the BundesLand node or
                // null.
                _nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "BundesLand");
                if (_nodeWrk != null)
                {
                    // The codes below are matched as exact strings, so a value such as "04" or one
                    // with surrounding whitespace matches no case and takes the default text.
                    bundesland = _nodeWrk.InnerText;
                }
                else
                {
                    // muss mindestens vorhanden sein bzw entsprechend
                    // der im Element SessionInfo angeforderter Bundeslandvarianten vorhanden sein
                    return "";
                }
            }
            // Int32.Parse throws on a null, non-numeric or out-of-range _steuerJahr. Valid years
            // run from 2006 to MaxJahr inclusive. This check comes after the node lookup, so a
            // missing BundesLand node returns "" without any message.
            if (Int32.Parse(_steuerJahr) < 2006 || Int32.Parse(_steuerJahr) > ElsterPrint.MaxJahr) {
                // MessageBox.Show blocks until the user closes it, and this happens on every call
                // with an unsupported year, so printing many rows can raise the same message many
                // times.
                MessageBox.Show(" Für das Steuerjahr " + _steuerJahr + " sind die Zeilentexte nicht definiert");
                return "";
            }
            // Only rows 17 to 32 have texts. Any other number shows a message and returns "".
            switch (zeile)
            {
                case 17:
                    return "Lohnsteuer";
                case 18:
                    // The year is compared as a string here, so only the exact values "2006",
                    // "2007" and "2008" keep the older wording; every later year up to MaxJahr
                    // takes the default.
                    switch (_steuerJahr) {
                        case "2006": case "2007": case "2008":
                            return "Summe der pauschalen Lohnsteuer";
                        default:
                            return "Summe der pauschalen Lohnsteuer - ohne §37b EStG -";
                    };
                case 19:
                    switch (_steuerJahr) {
                        case "2006": case "2007": case "2008":
                            return "abzüglich an Arbeitnehmer ausgezahltes Kindergeld";
                        default:
                            return "Summe der pauschalen Lohnsteuer nach §37b EStG";
                    };
                case 20:
                    switch (_steuerJahr) {
                        case "2006": case "2007": case "2008":
                            // For 2006 to 2008, state code "4" gets a blank row 20; every other
                            // code, including an empty one, gets the premium text.
                            if (bundesland == "4")
                            {
                                return " ";
                            }
                            else
                            {
                                return "abzüglich an Arbeitnehmer ausgezahlte Bergmannsprämie";
                            }
                        default:
                                return "abzüglich an Arbeitnehmer ausgezahltes Kindergeld";
                    };
                case 21:
                    return "abzüglich Kürzungsbetrag für Besatzungsmitglieder von Handelsschiffen";
                case 22:
                    return "Verbleiben";
                case 23:
                    return "Solidaritätszuschlag";
                case 24:
                    return "pauschale Kirchensteuer im vereinfachten Verfahren";

                // Most states switch from the short to the annotated label after 2013. For code
                // "0", year 2013 gives "Evangelische Kirchensteuer - ev" and 2014 gives
                // "Evangelische Kirchensteuer - ev (fr/lt/rf)".
                case 25:
                    //Evangelische Kirchensteuer
                    switch (bundesland)
                    {
                        case "0":
                            string wrk0;
                            wrk0 = "Evangelische Kirchensteuer - ev (fr/lt/rf)";
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk0 = "Evangelische Kirchensteuer - ev";
                            return wrk0;
                        case "1":
                        case "6":
                            string wrk1;
                            wrk1 = "Evangelische Kirchensteuer - ev (lt/rf/fr)";
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk1 = "Evangelische Kirchensteuer - ev";
                            return wrk1;
                        case "10":
                        case "2":
                            return "Evangelische Kirchensteuer - ev";
                        case "3":
                            string wrk3;
                            wrk3 = "Evangelische Kirchensteuer - ev (lt/rf/fr)";
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk3 = "Evangelische Kirchensteuer";
                            return wrk3;
                        case "4":
                            string wrk4;
                            wrk4 = "Evangelische Kirchensteuer - ev (ev/rf/lt/fr)";
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk4 = "Evangelische Kirchensteuer - ev";
                            return wrk4;
                        case "5":
                            string wrk5;
                            wrk5 = "Evangelische Kirchensteuer - ev (ev/lt/rf/fr)";
                            // Code "5" uses 2014 as its cutoff instead of 2013, so 2014 still
                            // prints the short text and 2015 gets the annotated one.
                            if (Int32.Parse(_steuerJahr) <= 2014) wrk5 = "Evangelische Kirchensteuer";
                            return wrk5;
                        case "8":
                            string wrk8;
                            wrk8 = "Evangelische Kirchensteuer - ev (lt/rf/fr)";
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk8 = "Evangelische Kirchensteuer";
                            // Bundesland wird bis 2011 nicht bedruckt
                            if (Int32.Parse(_steuerJahr) <= 2011) wrk8 = " ";
                            return wrk8;
                        case "9":
                            string wrk9;
                            wrk9 = "Evangelische Kirchensteuer - ev";
                            // Here the condition is reversed in effect: years up to 2013 get the
                            // longer "ev/lt/rf/fr" text, and later years the shorter "- ev" text.
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk9 = "Evangelische Kirchensteuer - ev/lt/rf/fr";
                            return wrk9;
                        case "11":
                            string wrk11;
                            wrk11 = "Evangelische Kirchensteuer - ev (ev/rf/lt/fr)";
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk11 = "Evangelische Kirchensteuer";
                            return wrk11;
                        default:
                            return "Evangelische Kirchensteuer";
                    }
                case 26:
                    // Römisch-Katholische Kirchensteuer
                    switch (bundesland)
                    {
                        case "10":
                        case "0":
                        case "1":
                        case "2":
                        case "4":
                        case "6":
                        case "9":
                            return "Römisch-Katholische Kirchensteuer - rk";
                        case "8":
                            string wrk8;
                            wrk8 = "Römisch-Katholische Kirchensteuer - rk";
                            // For code "8" the Catholic row stays blank up to 2011 and carries the
                            // "- rk" label from 2012 on.
                            if (Int32.Parse(_steuerJahr) <= 2011) wrk8 = " ";
                            return wrk8;
                        case "11":
                            string wrk11;
                            wrk11 = "Römisch-Katholische Kirchensteuer - rk";
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk11 = "Römisch-Katholische Kirchensteuer";
                            return wrk11;
                        case "3":
                            string wrk3;
                            wrk3 = "Römisch-Katholische Kirchensteuer - rk";
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk3 = "Römisch-Katholische Kirchensteuer";
                            return wrk3;
                        default:
                            return "Römisch-Katholische Kirchensteuer";
                    }
                case 27:
                    switch (bundesland)
                    {
                        case "0":
                            return "Kirchensteuer der Israelitischen Religionsgemeinschaft Baden - ib";

                        case "1":
                            return "Israelitische Bekenntnissteuer - is";

                        case "2":
                            return "Altkatholische Kirchensteuer - ak";

                        case "3":
                            return "Israelitische / Jüdische Kultussteuer is/jh/jd";

                        case "4":
                            return "Beiträge zur Arbeitnehmerkammer";

                        case "5":
                            return "Jüdische Kultussteuer - jh";

                        case "6":
                            return "Freireligiöse Gemeinde Offenbach/M. - fs";

                        case "8":
                            string wrk8;
                            wrk8 = "Altkatholische Kirchensteuer - ak";
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk8 = "Altkatholische Kirchensteuer";
                            // The later assignment wins for the earliest years. Up to 2011 the
                            // text is "Kirchensteuer - lt/rf(ev)", in 2012 to 2013 "Altkatholische
                            // Kirchensteuer", and from 2014 "Altkatholische Kirchensteuer - ak".
                            if (Int32.Parse(_steuerJahr) <= 2011) wrk8 = "Kirchensteuer - lt/rf(ev)";
                            return wrk8;

                        case "9":
                            return "Jüdische Kultussteuer - jd";

                        case "10":
                            return "Jüdische Kultussteuer - is";

                        case "11":
                            string wrk11;
                            wrk11 = "Israelitische Kultussteuer - issl";
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk11 = "Israelitische Kultussteuer";
                            return wrk11;

                        case "14":
                            return "Jüdische Kultussteuer - ih";
                        default:
                            // States without a fourth church-tax line, and an empty code, get a
                            // blank row rather than an error.
                            return " ";
                    }
                case 28:
                    switch (bundesland)
                    {
                        case "0":
                            return "Kirchensteuer der Freireligiösen Landesgemeinde Baden - fb";

                        case "14":
                        case "1":
                        case "5":
                        case "9":
                            return "Altkatholische Kirchensteuer - ak";

                        case "3":
                        case "6":
                            return "Freireligiöse Gemeinde Mainz - fm";

                        case "8":
                            // The other cases in this row have a text in every year, but for code
                            // "8" row 28 has one only up to 2011, "Kirchensteuer - rk/ak", and is
                            // blank from 2012 on.
                            string wrk8;
                            wrk8 = " ";
                            if (Int32.Parse(_steuerJahr) <= 2011) wrk8 = "Kirchensteuer - rk/ak";
                            return wrk8;

                        case "10":
                            return "Freireligiöse Landesgemeinde Pfalz - fg";

                        case "11":
                            string wrk11;
                            wrk11 = "Altkatholische Kirchensteuer - ak";
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk11 = "Altkatholische Kirchensteuer";
                            return wrk11;
                        default:
                            return " ";
                    }
                case 29:
                    switch (bundesland)
                    {
                        case "0":
                            return "Kirchensteuer der Israelitischen Religionsgemeinschaft Württembergs - iw";

                        case "3":
                            {
                                string wrk3;
                                wrk3 = "Israelitische Kultussteuer der kultussteuerberechtigten Gemeinden Hessen - il";
                                // Up to 2013 the label omits the state name; from 2014 it reads
                                // "... Gemeinden Hessen - il".
                                if (Int32.Parse(_steuerJahr) <= 2013) wrk3 = "Israelitische Kultussteuer der kultussteuerberechtigten Gemeinden - il";
                                return wrk3;
                            }
                        case "6":
                            return "Israelitische Kultussteuer Frankfurt - is";

                        case "10":
                            return "Freireligiöse Gemeinde Mainz - fm";

                        case "11":
                            return "Beiträge zur Arbeitskammer";
                        default:
                            return " ";
                    }
                case 30:
                    switch (bundesland)
                    {
                        case "0":
                        case "3":
                            return "Altkatholische Kirchensteuer - ak";

                        case "6":
                            string wrk6;
                            wrk6 = "Israelitische Kultussteuer der kultussteuerberechtigten Gemeinden - il";
                            // The year-dependent difference lies only in the wording
                            // "kultusberechtigten" up to 2013 versus "kultussteuerberechtigten"
                            // from 2014.
                            if (Int32.Parse(_steuerJahr) <= 2013) wrk6 = "Israelitische Kultussteuer der kultusberechtigten Gemeinden - il";
                            return wrk6;

                        case "10":
                            return "Freie Religionsgemeinschaft Alzey - fa";
                        default:
                            return " ";
                    }
                case 31:
                    // Row 31 carries a label only for codes "6" and "10"; every other code,
                    // including an empty one, gets a single space.
                    if (bundesland == "6" || bundesland == "10")
                        return "Altkatholische Kirchensteuer - ak";
                    return " ";
                case 32:
                    //Zeile 32 Gesamtbetrag
                    return "Gesamtbetrag";
                default:
                    // This message is reached only for rows outside 17 to 32, since the year was
                    // already checked above.
                    MessageBox.Show("Für das Steuerjahr " + _steuerJahr + " ist der Zeilentext für " + zeile.ToString() + " nicht definiert");
                    return "";
            }
        }

        /// <summary>
        /// Liest einen Wert aus der Lohnsteuerbescheinigung.
        /// Voraussetzung : Programmvariable _nutzdaten initialisiert / an die jeweilige Arbeitnehmerinstanz ausgerichtet
        /// </summary>
        /// <param name="inTag"></param>
        /// <returns></returns>
        private string GetXmlValueEx(String inTag)
        {
            // With no certificate data loaded the method returns "" instead of throwing, so the
            // print shows an empty field.
            if (_nutzdaten != null)
            {
                // The second argument limits the lookup to the "Lohnsteuerbescheinigung" element.
                // The value returned for an absent tag is whatever GetXmlValue gives back, passed
                // on unchanged.
                string wert = _nutzdaten.GetXmlValue(inTag, "Lohnsteuerbescheinigung");

                return wert;
            }
            return "";
        }
    }
}
