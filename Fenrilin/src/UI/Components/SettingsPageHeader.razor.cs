/*
 * Renders a header row for a settings page. It has a fixed-width left slot holding
 * BackToRecentChats when ShowBackButton is true, which is the default, then the Header text
 * centred in the remaining space, then an empty slot of the same width on the right.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Fenrilin.UI.Components;

public class SettingsPageHeader : ComponentBase
{
    [Parameter] public string? Header { get; set; }
    [Parameter] public bool ShowBackButton { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex w-full items-center");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "w-12");
        if (ShowBackButton)
        {
            builder.OpenComponent<BackToRecentChats>(4);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n    ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "flex-1 text-center font-semibold");
        builder.AddContent(8, Header);
        builder.CloseElement();

        // This empty box matches the left slot's width, so the title stays centred whether or not
        // the back button is shown.
        builder.AddMarkupContent(9, "\n    <div class=\"w-12\"></div>");
        builder.CloseElement();
    }
}
