/*
 * Renders a static settings page: a TopDrawerLayout whose Header slot holds a SettingsPageHeader
 * titled "Add additional number" and whose body says the feature is not yet available. It has no
 * injected services, state or event handlers, so every render produces the same output.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Fenrilin.UI.MenuPages
{
    public class AddAdditionalNumberPage : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Fenrilin.UI.Layouts.TopDrawerLayout>(0);
            __builder.AddAttribute(1, "Header", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<Fenrilin.UI.Components.SettingsPageHeader>(2);
                __builder2.AddAttribute(3, "Header", "Add additional number");
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                // The body is a single fixed markup block, so nothing inside it binds data or
                // reacts to input.
                __builder2.AddMarkupContent(5, "<div class=\"h-full p-4 flex flex-col space-y-4 items-center\"><div class=\"text-gray-300\">Feature is not yet available</div></div>");
            }
            ));
            __builder.CloseComponent();
        }
    }
}
