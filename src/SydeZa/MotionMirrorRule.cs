/*
 * Parses mirror rules from text, one per line of nine whitespace-separated fields: source name,
 * destination name, parameter name, three scale values and three offset values. GetLineTokens
 * lazily yields the token arrays of lines that are neither blank nor comments. ParseObjLine turns
 * each nine-token array into a Rule and appends it to Rules in file order.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using SydeZa;

namespace SydeZa
{
    public class MotionMirrorRule
    {
        public struct Rule
        {
            public string SrcName;
            public string DstName;
            public string ParamName;
            public Float3 Scale;
            public Float3 Offset;

            private static Rule	s_identity = new Rule();
			public static Rule Identity { get { return s_identity; } }
        }
        private List<Rule> m_rule = new List<Rule>();

        public MotionMirrorRule()
        {
        }

        public List<Rule> Rules
        {
			get { return m_rule; }
        }

        /// <summary>
        /// Returns the first rule whose SrcName matches; when none does, rule is left as it was
        /// passed in.
        /// </summary>
        public bool FindRule(string name, ref Rule rule)
        {
            foreach (var r in Rules)
            {
                if (r.SrcName == name)
                {
                    rule = r;
                    return true;
                }
            }
            return false;
        }
        private static IEnumerable<string[]> GetLineTokens(StreamReader reader)
        {
            int lineNumber = 1;

            while (!reader.EndOfStream)
            {
                // Trimmed lines are split on runs of whitespace; a blank line gives one empty
                // token and is skipped, as is any line whose first token starts with "#".
                string[] lineTokens = Regex.Split(reader.ReadLine().Trim(), @"\s+");

                if (lineTokens.Length > 0 && lineTokens[0] != string.Empty && !lineTokens[0].StartsWith("#"))
                    yield return lineTokens;
                lineNumber++;
            }
        }
        public bool Load(string filename)
        {
            var fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            if (fs != null)
            {
                var sr = new StreamReader(fs, Encoding.UTF8);

                foreach (var tokens in GetLineTokens(sr))
                {
                    ParseObjLine(tokens);
                }
                // Closing the reader also closes the file stream.
                sr.Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The caller keeps ownership of sr; it is not closed here.
        /// </summary>
        public bool Load(StreamReader sr)
        {
            foreach (var tokens in GetLineTokens(sr))
            {
                ParseObjLine(tokens);
            }
            return true;
        }

        private void ParseObjLine(string[] lineTokens)
        {
            // 1-2   3     4   5   6    7    8    9
            // Name  param scl scl scl trn  trn  trn
            if (lineTokens.Length == 9)
            {
                // Reached only for nine-token lines; lines with any other count are dropped
                // silently. For "LeftArm RightArm rot 1 -1 -1 0 0 0" the rule maps LeftArm to
                // RightArm on rotation, with scale 1,-1,-1 and zero offset.
                var rule = Rule.Identity;
                rule.SrcName = lineTokens[0];
                rule.DstName = lineTokens[1];
                rule.ParamName = lineTokens[2];

                // Invariant culture makes "." the decimal point, and AllowThousands accepts
                // "1,000" as 1000; a field that fails to parse becomes 0.
                float.TryParse(lineTokens[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out rule.Scale.X);
                float.TryParse(lineTokens[4], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out rule.Scale.Y);
                float.TryParse(lineTokens[5], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out rule.Scale.Z);
                float.TryParse(lineTokens[6], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out rule.Offset.X);
                float.TryParse(lineTokens[7], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out rule.Offset.Y);
                float.TryParse(lineTokens[8], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out rule.Offset.Z);

                m_rule.Add(rule);
            }
        }
    }
}
