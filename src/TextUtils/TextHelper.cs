/*
 * Text helpers for blank checks, trimming with optional lowercasing, and rewriting a path-like
 * string so environment variable values become %NAME% tokens. ReplaceEnvironmentValues lowercases
 * the whole string and considers every variable except PATH whose value is longer than three
 * characters. It tries the longest values first and substitutes a value only where it forms a
 * whole %- or \-separated segment, starts the string, ends it, or sits between non-alphanumeric
 * characters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TextUtils
{
    class TextHelper
    {
        public static bool IsNullOrBlank(string value)
        {
            // Whitespace-only strings count as blank.
            return (value == null || value == String.Empty || value.Trim() == String.Empty);
        }

        public static string NormalizeText(string stringValue, bool toLower)
        {
            // Blank input gives null, not an empty string.
            if (IsNullOrBlank(stringValue))
                return null;

            if (!toLower)
                return stringValue.Trim();
            else
                return stringValue.Trim().ToLower();
        }

        public static string NormalizeText(string stringValue)
        {
            return NormalizeText(stringValue, false);
        }

        public static string ReplaceEnvironmentValues(string origin_string)
        {
            // Null, empty or whitespace-only input gives null.
            if (string.IsNullOrWhiteSpace(origin_string))
            {
                return null;
            }

            string lower_string = origin_string.ToLower();
            string result = origin_string.ToLower();
            // Both segment lists come from the original lowercased string once and are not updated
            // as replacements change the result.
            List<string> percent_split = lower_string.Split("%".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
            List<string> backslash_split = lower_string.Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
            Dictionary<string, string> envDic = new Dictionary<string, string>();
            List<string> keyList = new List<string>();
            try
            {
                foreach (DictionaryEntry env_variable in Environment.GetEnvironmentVariables())
                {
                    // Values of three characters or fewer are skipped, so a value like "c:\" never
                    // replaces part of a longer path.
                    if (env_variable.Key != null && env_variable.Value != null && env_variable.Value.ToString().Trim() != String.Empty && env_variable.Key.ToString().ToLower() != "path" && env_variable.Value.ToString().Length > 3)
                    {
                        // The name keeps its original case here; the token inserted below is
                        // lowercased right after.
                        envDic.Add((string)env_variable.Key, (string)env_variable.Value);
                        keyList.Add(env_variable.Key.ToString().ToLower());
                    }
                }

                // Longest values go first, so "c:\program files\common files" is replaced before
                // the shorter "c:\program files" could split it.
                foreach (KeyValuePair<string, string> kvp in envDic.OrderByDescending(xv => xv.Value.Length))
                {
                    if (result.ToLower().Contains(kvp.Value.ToLower()))
                    {
                        if (percent_split.FirstOrDefault(x => x == kvp.Value.ToLower()) != null || backslash_split.FirstOrDefault(x => x == kvp.Value.ToLower()) != null)
                        {
                            // String.Replace changes every occurrence, not only the segment that
                            // matched.
                            result = result.Replace(kvp.Value.ToLower(), "%" + kvp.Key + "%");
                            result = result.ToLower();
                        }
                        else if (result.ToLower().TrimStart("\\".ToCharArray()).IndexOf(kvp.Value.ToLower()) == 0)
                        {
                            // The value starts the string once leading backslashes are ignored.
                            // Example: variable X with value "c:\tools" turns "c:\tools\bin" into
                            // "%x%\bin".
                            result = result.Replace(kvp.Value.ToLower(), "%" + kvp.Key + "%");
                            result = result.ToLower();
                        }
                        else
                        {
                            // Only the first occurrence's neighbours are examined, although the
                            // replacement below applies to all occurrences.
                            int index = result.ToLower().IndexOf(kvp.Value.ToLower());
                            char pre_char = '\0';
                            char last_char = '\0';
                            bool pre_exist = false;
                            bool last_exist = false;

                            if (index != -1)
                            {
                                string check_end = null;
                                try
                                {
                                    check_end = result.ToLower().Substring(index + kvp.Value.ToLower().Length);
                                }
                                catch { };

                                // The value ends the string, so it is replaced regardless of what
                                // precedes it.
                                if (check_end != null && check_end == String.Empty)
                                {
                                    result = result.Replace(kvp.Value.ToLower(), "%" + kvp.Key + "%");
                                    result = result.ToLower();
                                }
                                else
                                {

                                    try
                                    {
                                        // At index 0 this throws and pre_exist stays false, so
                                        // that occurrence is left unchanged by this branch.
                                        pre_char = result.ToLower()[index - 1];
                                        pre_exist = true;
                                    }
                                    catch { };

                                    try
                                    {
                                        last_char = result.ToLower()[index + kvp.Value.ToLower().Length];
                                        last_exist = true;
                                    }
                                    catch { };

                                    // Both neighbours must exist and be non-alphanumeric, so
                                    // "c:\toolsx" is not rewritten for value "c:\tools".
                                    if (pre_exist && !Char.IsLetterOrDigit(pre_char))
                                    {
                                        if (last_exist && !Char.IsLetterOrDigit(last_char))
                                        {
                                            result = result.Replace(kvp.Value.ToLower(), "%" + kvp.Key + "%");
                                            result = result.ToLower();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure returns the lowercased input, dropping replacements already made.
                result = lower_string;
            }

            return result;
        }
    }
}
