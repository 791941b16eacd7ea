/*
 * Checks that BountyCommands.Tokenize splits on runs of spaces and tabs, keeps a quoted part as
 * one token without its quotes, and keeps an empty quoted part as an empty token.
 */
using Xunit;

namespace BountyHuntercontract.Tests
{
    public class CommandTests
    {
        [Theory]
        [InlineData("bhc remove-target \"Erik the Red\" creator", "bhc|remove-target|Erik the Red|creator")]
        [InlineData("  bhc   list\tactive ", "bhc|list|active")]
        [InlineData("bhc remove-creator \"\" auto", "bhc|remove-creator||auto")]
        public void QuotedPartsAreOneTokenWithoutTheirQuotes(string line, string tokens)
        {
            Assert.Equal(tokens, string.Join("|", BountyCommands.Tokenize(line)));
        }
    }
}
