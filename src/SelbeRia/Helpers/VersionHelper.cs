/*
 * Compares dotted version strings numerically, part by part, and IsOK uses that comparison to test
 * whether one version is at least another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelbeRia.Helpers
{
    public static class VersionHelper
    {
        /// <summary>
        /// Returns true when vOriginal is equal to or newer than vExpected; for example, "2.0"
        /// against "1.9" compares as 1 and so gives true.
        /// </summary>
        public static bool IsOK(string vOriginal, string vExpected)
        {
            return CompareVersions(vOriginal, vExpected) >= 0;
        }

        public static int CompareVersions(string va, string vb)
        {
            int result = 0;
            try
            {
                // RemoveEmptyEntries drops empty parts, so "1..2" splits to "1" and "2" and
                // compares like "1.2".
                List<string> a = va.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                List<string> b = vb.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();

                // Missing trailing parts of either count as 0, so "1.2.1" against "1.2" compares 1
                // with 0 and returns 1, and "1.2" against "1.2.1" returns -1.
                while (b.Count < a.Count)
                {
                    b.Add("0");
                }

                while (a.Count < b.Count)
                {
                    a.Add("0");
                }

                // Parts compare as integers, not text, so "1.10" against "1.9" returns 1. The
                // first differing part decides the result.
                for (int i = 0; i < a.Count; i++)
                {
                    int checkA;
                    int checkB;

                    // A part that is not an integer stops the loop with result unchanged, so "1.x"
                    // against "1.5" returns 0. Any earlier part that differed would already have
                    // ended the loop.
                    if (!int.TryParse(a[i], out checkA) || !int.TryParse(b[i], out checkB))
                        break;

                    if (checkA > checkB)
                    {
                        result = 1;
                        break;
                    }

                    if (checkA < checkB)
                    {
                        result = -1;
                        break;
                    }
                }
            }
            catch { }

            return result;
        }
    }
}
