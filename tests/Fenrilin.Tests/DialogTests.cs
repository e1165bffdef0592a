using Bunit;
using Fenrilin.Infrastructure;
using Fenrilin.UI;
using Fenrilin.UI.Components;
using Fenrilin.UI.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Fenrilin.Tests;

public class DialogTests
{
    /// <summary>
    /// One instance is shared by every test in this class. Each use shows a message first and then
    /// checks the overlay that message produced.
    /// </summary>
    private static readonly DialogService Dialogs = new(new DialogMessageParser(), NullLogger<DialogService>.Instance);

    [Fact]
    public void ParserSplitsTextAndPageMailAndWebLinks()
    {
        var parts = new DialogMessageParser().Parse(
            "Go [nav=\"#UpgradeState\"]upgrade[/nav], [nav=\"mailto:help@example.org\"]mail[/nav] or [nav=\"https://help.example\"]read[/nav].").ToList();

        // A "#" target becomes the state type of that name, "mailto:" becomes a mail part, and any
        // other target becomes a web link. The text around the links, down to the final ".", stays
        // as text parts in order.
        Assert.Equal<DialogMessagePart>([
            new TextDialogMessagePart("Go "), new AppLinkDialogMessagePart(typeof(UpgradeState), "upgrade"),
            new TextDialogMessagePart(", "), new MailtoMessagePart("help@example.org", "mail"),
            new TextDialogMessagePart(" or "), new LinkDialogMessagePart("https://help.example", "read"),
            new TextDialogMessagePart(".")
        ], parts);
    }

    [Theory]
    [InlineData("Go [nav=\"#UpgradeState\"upgrade")]
    [InlineData("Go [nav=\"#UpgradeState\"]upgrade")]
    [InlineData("Go [nav=\"#NoSuchState\"]upgrade[/nav]")]
    public void MalformedLinksThrowAndTheDialogShowsThePlainText(string message)
    {
        Assert.Throws<ArgumentException>(() => new DialogMessageParser().Parse(message).ToList());
        // Unlike Parse, ShowMessage does not throw on these messages. It falls back to one text
        // part holding the raw message.
        Dialogs.ShowMessage(message);
        Assert.Equal([new TextDialogMessagePart(message)], Assert.IsType<MessageOverlay>(Dialogs.Overlay).Parts);
    }

    [Fact]
    public void BusyOverlayHidesOnlyItselfAndHidingRunsTheContinuation()
    {
        var dialogs = new DialogService(new DialogMessageParser(), NullLogger<DialogService>.Instance);
        var changes = 0;
        dialogs.OverlayChanged += () => changes++;

        dialogs.ShowBusyOverlay("Working").Dispose();
        Assert.Null(dialogs.Overlay);

        var busy = dialogs.ShowBusyOverlay();
        var continued = false;
        dialogs.ShowError("Failed", () => continued = true);
        // A busy handle hides only its own overlay, so disposing it after the error appears leaves
        // the error showing.
        busy.Dispose();
        Assert.Equal("Failed", Assert.IsType<ErrorOverlay>(dialogs.Overlay).Error);

        dialogs.HideOverlay();
        Assert.True(continued);
        Assert.Null(dialogs.Overlay);
        // Five changes: busy shown, busy hidden, busy shown, error shown, and HideOverlay. The
        // later busy dispose changes nothing.
        Assert.Equal(5, changes);
    }

    [Fact]
    public void AreaCodeFieldTurnsRedOnABadCodeAndContinuesWithTheCode()
    {
        using var ctx = new BunitContext();
        string? chosen = null;
        var cut = ctx.Render<AreaCodeSelection>(p => p.Add(c => c.OnContinue, code => Task.FromResult(chosen = code)));
        var input = cut.Find("input");

        // A non-digit and a fourth digit turn the field red. Three digits and an empty field do
        // not.
        foreach (var (code, red) in new[] { ("12a", true), ("415", false), ("4155", true), ("", false) })
        {
            input.Input(code);
            Assert.Equal(red, cut.Find("input").ClassList.Contains("bg-red-400"));
        }

        cut.Find("input").Change("415");
        cut.Find("div.shadow-lg").Click();
        Assert.Equal("415", chosen);
    }
}
