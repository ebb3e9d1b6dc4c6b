/*
 * Checks that Text translates and joins item lists in German only while L10n.Language is "de",
 * then restores the earlier language so other tests are unaffected.
 */
using Based.UI;
using WelteNia.Localization;
using Xunit;

namespace Based.Tests;

public class TextTests
{
    [Fact]
    public void TextIsGermanOnlyWhenTheGameIsGerman()
    {
        Text.Register();
        string before = L10n.Language;
        try
        {
            L10n.Language = "de";
            Assert.Equal("Kauf zuerst den Sweatshop.", Text.T("Buy the Sweatshop first."));
            // Empty segments from leading, doubled or trailing bars are dropped, leaving three
            // quoted items.
            Assert.Equal("\"a\", \"b\" und \"c\"", Text.Items("|a|b||c|"));
            L10n.Language = "en";
            Assert.Equal("Buy the Sweatshop first.", Text.T("Buy the Sweatshop first."));
            Assert.Equal("\"a\" and \"b\"", Text.Items("a|b"));
        }
        finally { L10n.Language = before; }
    }
}
