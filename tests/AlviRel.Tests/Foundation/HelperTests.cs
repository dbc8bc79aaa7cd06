// StringAdditions, SignedTimestamp and ExceptionHandler as the app's code calls them.
using System;
using System.IO;
using AlviRel.Helpers;
using Xunit;

namespace AlviRel.Tests.Foundation
{
    public class HelperTests
    {
        [Theory]
        [InlineData("Mix <1>: \"a/b\\c\" | d? * # + , ; = [e]")]
        [InlineData("Plain name")]
        public void EscapedPathHasNoIllegalCharactersAndRoundTrips(string name)
        {
            var escaped = StringAdditions.EscapeIllegalPathCharacters(name);

            Assert.Equal(-1, escaped.IndexOfAny("<>:\"/\\|?*#+,;=[]".ToCharArray()));
            Assert.Equal(name, StringAdditions.UnescapeIllegalPathCharacters(escaped));
        }

        [Theory]
        [InlineData("1.2", "1.10", -1)]
        [InlineData("2.0", "1.9.9", 1)]
        [InlineData("1.2.0", "1.2", 0)]
        [InlineData("1.0b", "1.0a", 1)]
        [InlineData(null, "1.0", 0)]
        public void VersionStringsCompareByNumberedParts(string installed, string published, int sign)
        {
            Assert.Equal(sign, Math.Sign(installed.CompareVersionString(published)));
        }

        [Fact]
        public void WordTokensMatchWholeWordsOnly()
        {
            Assert.True("Deep House Mix".StringWordMatchesAnyTokens(new[] { "jazz", "HOUSE" }));
            Assert.True("House".StringWordMatchesAnyTokens(new[] { "house" }));
            Assert.False("Deep House Mix".StringWordMatchesAnyTokens(new[] { "hous", "" }));
            Assert.True("Deep House Mix".StringWordMatchesAllTokens(new[] { "mix", "deep", "" }));
            Assert.False("Deep House Mix".StringWordMatchesAllTokens(new[] { "mix", "jazz" }));
            Assert.False(((string)null).StringWordMatchesAllTokens(new[] { "mix" }));
        }

        [Fact]
        public void ContainedTokensMatchInsideWords()
        {
            Assert.True(StringAdditions.StringContainsAnyTokens("Deep House Mix", new[] { "jazz", "OUS" }));
            Assert.False(StringAdditions.StringContainsAnyTokens("Deep House Mix", new[] { "jazz" }));
            Assert.True(StringAdditions.StringContainsAllTokens("Deep House Mix", new[] { "eep", "mi" }));
            Assert.False(StringAdditions.StringContainsAllTokens("Deep House Mix", new[] { "eep", "jazz" }));
        }

        [Fact]
        public void SignedTimestampRoundTripsThroughItsText()
        {
            var read = SignedTimestamp.FromString(new SignedTimestamp(1700000000).ToString());

            Assert.Equal(1700000000, read.Timestamp);
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), read.ToDateTime().ToUniversalTime());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("not a date")]
        [InlineData("1700000000.5")]
        public void SignedTimestampFromGarbageIsNull(string text)
        {
            Assert.Null(SignedTimestamp.FromString(text));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ExceptionIsWrittenToTheLogOnlyWhenAsked(bool writeToLog)
        {
            var before = ExceptionHandler.LogDirectory;
            ExceptionHandler.LogDirectory = Path.Combine(TestSetup.Root, "Logs-" + Guid.NewGuid());
            try
            {
                new InvalidOperationException("disk on fire").LogException(writeToLog);

                var log = Path.Combine(ExceptionHandler.LogDirectory, "log.txt");
                Assert.Equal(writeToLog, File.Exists(log));
                if (writeToLog)
                    Assert.Contains("disk on fire", File.ReadAllText(log));
            }
            finally
            {
                ExceptionHandler.LogDirectory = before;
            }
        }
    }
}
