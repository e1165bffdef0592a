/*
 * Defines a Blazor component that adds nothing to its render tree, so it displays no content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Net.Http;

namespace Fenrilin.UI.MenuPages
{
    public class HelpPage : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
        }

    }
}
