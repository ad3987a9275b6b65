/*
 * Renders an ERiC check result as text with quoted values anonymized, and appends the XML tag
 * found in the payload at each position the result reports. ToString anonymizes the check result
 * first and reads every "in Zeile N in Spalte M" pair from that anonymized text. It removes
 * duplicate pairs and hands them to a single forward scan of the payload. The scan turns each
 * one-based line and column into a zero-based character position, then widens it back to the
 * enclosing '<' and forward to the next '>' to get the tag text. Each hit becomes one extra output
 * line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.EricWrapper
{
    internal class EricValidationResult
    {
        /// <summary>
        /// The XML that was checked; only the tag text at the reported positions is copied from it
        /// into the output.
        /// </summary>
        private readonly string _payload;
        private readonly string _checkResult;

        public EricValidationResult(String payload, String checkResult)
        {
            _payload = payload;
            _checkResult = checkResult;
        }

        public override string ToString()
        {
            var checkResultAnonymized = Anonymize(_checkResult);
            var positionAndNodeNames = PositionAndNodeNames(_payload, checkResultAnonymized).ToList();

            // When no position was found, the anonymized text is returned alone; otherwise each
            // node line follows it, joined by '\n'.
            return positionAndNodeNames.Count == 0 ? checkResultAnonymized : checkResultAnonymized + "\n" + string.Join("\n", positionAndNodeNames);
        }

        public static String Anonymize(String input)
        {
            String result = string.Empty;

            try
            {
                var strb = new StringBuilder();
                // Lines are appended with a '\n' separator, so a multi-line result keeps its lines.
                foreach (var line in input.Split('\n'))
                {
                    // Group 1 is the literal quote-value-space-quote prefix, group 2 lazily takes
                    // the shortest text up to the next single quote, and group 3 is that quote.
                    // For 'value 'abc' only abc goes to StringUtil.Anonymize, and the quotes are
                    // kept.
                    Regex regex = new Regex(string.Format("('value ')(.*?)(')"));
                    string replaced = regex.Replace(line, m => m.Groups[1].Value + StringUtil.Anonymize(m.Groups[2].Value) + m.Groups[3].Value);
                    strb.Append(replaced).Append('\n');
                }

                // Drops the final '\n' added by the loop. An empty input gives one empty line, so
                // the result is an empty string.
                result = strb.ToString(0, strb.Length - 1);
            }
            catch (OutOfMemoryException)
            {
                // On OutOfMemoryException the method returns string.Empty and only traces a
                // message cut to at most 30 characters.
                const String mess = "OutOfMem: {0}";
                String localmess = string.Format(mess, MethodBase.GetCurrentMethod().Name);
                Log.Trace(localmess.Substring(0, Math.Min(30, localmess.Length)));
            }
            return result;
        }

        #region Private

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private static IEnumerable<String> PositionAndNodeNames(String input, String checkResult)
        {
            // Distinct keeps the first occurrence of each (line, column) pair in its original
            // order. This matters because the scan below consumes positions strictly in sequence.
            var positions = ExtractPositions(checkResult).Distinct();
            // Positions are zero-based internally, so one is added back: (2, 4) prints as "Zeile 3
            // Spalte 5".
            return ExtractValidationXmlNodes(input, positions).Select(validationXmlNode => string.Format(CultureInfo.InvariantCulture, "Zeile {0} Spalte {1} entspricht Xml-Knoten {2}", validationXmlNode.Position.Item1 + 1, validationXmlNode.Position.Item2 + 1, validationXmlNode.XmlNodeName));
        }

        private static IEnumerable<Tuple<int, int>> ExtractPositions(String input)
        {
            // '.' does not match '\n', and the greedy ".*" backtracks to the last "in Zeile" on a
            // line. So at most one pair, the last, is taken from each line of the check result.
            foreach (Match match in Regex.Matches(input, ".*in Zeile (\\d+) in Spalte (\\d+)"))
            {
                var zeile = Convert.ToInt32(match.Groups[1].Value, CultureInfo.InvariantCulture);
                var spalte = Convert.ToInt32(match.Groups[2].Value, CultureInfo.InvariantCulture);
                // Converts to zero-based, so "in Zeile 3 in Spalte 5" becomes (2, 4).
                yield return Tuple.Create(zeile - 1, spalte - 1);
            }
        }

        private class ValidationXmlNode
        {
            public Tuple<int, int> Position { get; set; }
            public String XmlNodeName { get; set; }
        }

        /// <summary>
        /// Walks the payload once, keeping a zero-based line and a column counter, and emits a node
        /// whenever the current character sits at the pending position. Positions must come in
        /// document order. A position lying before the scan point is never reached, and it then
        /// also blocks every position after it.
        /// </summary>
        private static IEnumerable<ValidationXmlNode> ExtractValidationXmlNodes(String input, IEnumerable<Tuple<int, int>> positions)
        {
            var posEnumerator = positions.GetEnumerator();
            if (!posEnumerator.MoveNext())
            {
                // With no positions nothing is yielded and the payload is not scanned.
                yield break;
            }
            var currentPos = posEnumerator.Current;

            var line = 0;
            var column = 0;

            for (int pos = 0; pos < input.Length; ++pos)
            {
                // '\n' ends a line and is not counted as a column; a '\r' before it counts as an
                // ordinary character.
                if (input[pos] == '\n')
                {
                    ++line;
                    column = 0;
                    continue;
                }
                // Column is incremented before the comparison, so the first character of a line
                // has column 1; one is subtracted to compare against the zero-based target.
                ++column;
                if (line == currentPos.Item1 && column - 1 == currentPos.Item2)
                {
                    // For a target on the third line, fifth character, this is the nearest '<' at
                    // or before that character, and the tag runs through the next '>'.
                    var startXmlTag = IdentifyStartPos(input, pos);
                    var endXmlTag = IdentifyStopPos(input, startXmlTag);
                    var result = new ValidationXmlNode()
                    {
                        Position = currentPos,
                        XmlNodeName = input.Substring(startXmlTag, (endXmlTag - startXmlTag + 1))
                    };
                    yield return result;

                    // When positions run out, currentPos stays on the one just matched. Line and
                    // column only move forward, so no further node is produced.
                    if (posEnumerator.MoveNext())
                    {
                        currentPos = posEnumerator.Current;
                    }
                }
            }
            posEnumerator.Dispose();
        }

        private static Int32 IdentifyStartPos(String input, Int32 pos)
        {
            // Starts one past pos so that the first decrement tests pos itself: a '<' at pos is
            // returned as is, otherwise the search moves left to the nearest '<'.
            var nodeSearchPosition = pos + 1;
            do
            {
                nodeSearchPosition--;
            } while (input[nodeSearchPosition] != '<');
            return nodeSearchPosition;
        }

        private static Int32 IdentifyStopPos(String input, Int32 start)
        {
            // First '>' at or after the '<'; together they bound the tag, inclusive at both ends,
            // as used by the Substring length above.
            return input.IndexOf('>', start);
        }

        #endregion
    }
}
