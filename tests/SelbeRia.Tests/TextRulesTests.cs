/*
 * Pins down helper rules for JSON lookups, wildcard matching, text normalisation, environment
 * value substitution, version comparison and file hashing. Each fact feeds literal inputs to one
 * extension or static helper and asserts the exact result, including the result for blank,
 * missing, wrongly typed or malformed input. Only the environment test touches shared state: it
 * sets a process variable and removes it in finally.
 */
using System;
using System.IO;
using FileHashing;
using Json;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;
using StringUtilities;
using TextUtils;
using Xunit;

namespace SelbeRia.Tests
{
    public class TextRulesTests
    {
        [Fact]
        public void PropertyStringIsFoundAtDepthButOnlyAsNonBlankTextAndTheNearestMatchWins()
        {
            // GetPropertyString searches nested objects. "deep" is found two levels down, a
            // whitespace-only value counts as absent, and a match at the top level is returned
            // before a deeper one.
            Assert.Equal("deep", JObject.Parse(@"{""a"":{""b"":{""name"":""deep""}}}").GetPropertyString("name"));
            Assert.Null(JObject.Parse(@"{""name"":""  ""}").GetPropertyString("name"));
            Assert.Equal("top", JObject.Parse(@"{""x"":{""name"":""deep""},""name"":""top""}").GetPropertyString("name"));
            // The number at the top level hides the deeper string.
            Assert.Null(JObject.Parse(@"{""x"":{""name"":""deep""},""name"":5}").GetPropertyString("name"));
        }

        [Fact]
        public void NestedObjectIsFoundAtDepthButASameNamedValueOfAnotherTypeStopsTheSearch()
        {
            // GetNestedObject also descends, but a top-level "cfg" holding text makes the result
            // null even though an object named cfg exists deeper.
            JObject found = JObject.Parse(@"{""a"":{""cfg"":{""k"":1}}}").GetNestedObject("cfg");
            Assert.Equal(1, (int)found["k"]);
            Assert.Null(JObject.Parse(@"{""cfg"":""text"",""a"":{""cfg"":{""k"":1}}}").GetNestedObject("cfg"));
        }

        [Fact]
        public void JsonReadersFallBackInsteadOfFailing()
        {
            JObject jo = JObject.Parse(@"{""list"":[1],""text"":""x"",""nothing"":null,""half"":""3.5"",""yes"":""yes"",""on"":""True""}");

            // For a missing key or a value that is not an array, GetJArray returns an array that
            // is not stored in the object, so adding to it leaves jo unchanged. For a real array
            // it returns the stored one, so the added 2 shows up.
            jo.GetJArray("missing").Add(1);
            jo.GetJArray("text").Add(1);
            Assert.Null(jo["missing"]);
            Assert.Equal("x", (string)jo["text"]);
            jo.GetJArray("list").Add(2);
            Assert.Equal(2, ((JArray)jo["list"]).Count);

            // GetString gives "" for a JSON null but null for a missing key. GetInt gives 0 for
            // "3.5" instead of rounding it, and GetBoolean accepts "True" but not "yes".
            Assert.Equal("", jo.GetString("nothing"));
            Assert.Null(jo.GetString("missing"));
            Assert.Equal(0, jo.GetInt("half"));
            Assert.False(jo.GetBoolean("yes"));
            Assert.True(jo.GetBoolean("on"));
        }

        [Fact]
        public void AddIfNotContainsSkipsAnItemWithTheSameJson()
        {
            JArray items = new JArray();
            // Both inputs parse to the same object, so whitespace in the source text does not
            // matter: the spaced copy is skipped and only {"a":1} and {"a":2} remain.
            items.AddIfNotContains(JObject.Parse(@"{""a"":1}"));
            items.AddIfNotContains(JObject.Parse(@"{ ""a"" : 1 }"));
            items.AddIfNotContains(JObject.Parse(@"{""a"":2}"));
            Assert.Equal(2, items.Count);
        }

        [Fact]
        public void WildcardMatchesTheWholeStringIgnoringCaseAndStarStopsAtABackslash()
        {
            // The pattern must cover the whole string and ignores case. A star matches within one
            // backslash-separated segment, so c:\*\cmd.exe fails across the two folders. The dot
            // is literal, which is why cmdXexe fails.
            Assert.True(@"C:\Windows\System32\cmd.exe".MatchesWildcard(@"c:\windows\*\CMD.EXE"));
            Assert.False(@"C:\Windows\System32\cmd.exe".MatchesWildcard(@"c:\*\cmd.exe"));
            Assert.False(@"C:\Windows\System32\cmd.exe".MatchesWildcard("cmd.exe"));
            Assert.False("cmdXexe".MatchesWildcard("cmd.exe"));
            // The leading double backslash of a UNC path is matched literally.
            Assert.True(@"\\server\share\a.log".MatchesWildcard(@"\\server\share\*.log"));
        }

        [Fact]
        public void NormalizeTextTrimsAndLowersAndTurnsBlankIntoNull()
        {
            // IsNullOrBlank treats spaces and tabs as blank. NormalizeText trims, lower-cases only
            // when its second argument is true, and turns blank text into null.
            Assert.True(TextHelper.IsNullOrBlank(" \t"));
            Assert.False(TextHelper.IsNullOrBlank(" a "));
            Assert.Null(TextHelper.NormalizeText("  ", true));
            Assert.Equal("Abc", TextHelper.NormalizeText(" Abc "));
            Assert.Equal("abc", TextHelper.NormalizeText(" Abc ", true));
        }

        [Fact]
        public void EnvironmentValuesAreReplacedOnlyWhereTheyStandAlone()
        {
            Environment.SetEnvironmentVariable("SELBERIA_TEST_DIR", "SelberiaTestDir");
            try
            {
                // The whole result, the inserted name too, is lower-cased after the replacement.
                Assert.Equal(@"c:\%selberia_test_dir%\file.txt", TextHelper.ReplaceEnvironmentValues(@"C:\SelberiaTestDir\File.txt"));
                // The value is replaced when separators such as ; or - or the end of the string
                // bound it. It is not replaced when more letters follow, as in SelberiaTestDirZ,
                // which is only lower-cased.
                Assert.Equal("x;%selberia_test_dir%;y", TextHelper.ReplaceEnvironmentValues("x;SelberiaTestDir;y"));
                Assert.Equal("x-%selberia_test_dir%", TextHelper.ReplaceEnvironmentValues("x-SelberiaTestDir"));
                Assert.Equal("x;selberiatestdirz", TextHelper.ReplaceEnvironmentValues("x;SelberiaTestDirZ"));
                // Blank input gives null.
                Assert.Null(TextHelper.ReplaceEnvironmentValues(" "));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SELBERIA_TEST_DIR", null);
            }
        }

        [Fact]
        public void VersionsCompareByNumberedPartsWithMissingPartsAsZero()
        {
            // Parts compare as numbers, so 10 beats 9. A missing trailing part counts as 0, so 1.2
            // equals 1.2.0 and trails 1.2.1.
            Assert.Equal(1, VersionHelper.CompareVersions("1.10", "1.9"));
            Assert.Equal(-1, VersionHelper.CompareVersions("1.9", "1.10"));
            Assert.Equal(1, VersionHelper.CompareVersions("1.2.1", "1.2"));
            Assert.Equal(0, VersionHelper.CompareVersions("1.2", "1.2.0"));
            Assert.Equal(-1, VersionHelper.CompareVersions("1.2", "1.2.1"));
            // The compare stops at "x", before 5 against 0 could decide it.
            Assert.Equal(0, VersionHelper.CompareVersions("1.x.5", "1.2.0"));
            // A part decided before the unparsable one still counts, so 2 beats 1 before x is
            // reached. A null version compares as equal.
            Assert.Equal(1, VersionHelper.CompareVersions("2.x", "1.0"));
            Assert.Equal(0, VersionHelper.CompareVersions(null, "1.0"));

            // IsOK is true when the first version is at least the second, equal versions included.
            Assert.True(VersionHelper.IsOK("2.0", "1.9"));
            Assert.True(VersionHelper.IsOK("1.9", "1.9"));
            Assert.False(VersionHelper.IsOK("1.9", "2.0"));
        }

        [Fact]
        public void FileHashesAreUpperCaseHexAndNullForAMissingFile()
        {
            // GetTempFileName creates the file, and WriteAllText writes the three bytes abc, so
            // each expected digest is a fixed upper-case hex string.
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "abc");
                Assert.Equal("900150983CD24FB0D6963F7D28E17F72", FileHasher.ComputeMd5(file));
                Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", FileHasher.ComputeSha1(file));
                Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", FileHasher.ComputeSha256(file));
            }
            finally
            {
                File.Delete(file);
            }
            // After the file is deleted, each hasher returns null instead of throwing.
            Assert.Null(FileHasher.ComputeMd5(file));
            Assert.Null(FileHasher.ComputeSha1(file));
            Assert.Null(FileHasher.ComputeSha256(file));
        }
    }
}
