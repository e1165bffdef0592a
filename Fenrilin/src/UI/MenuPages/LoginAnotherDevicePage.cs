using Fenrilin.Infrastructure;
using Fenrilin.UI.Layouts;
using Fenrilin.User.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Fenrilin.UI.Components;

namespace Fenrilin.UI.MenuPages
{
    /// <summary>
    /// Shows a button that fetches a one-time code for signing in on another device, then shows the
    /// code instead of the button.
    /// </summary>
    public class LoginAnotherDevicePage : ComponentBase
    {
        [Inject]
        private IExternalLoginService ExternalLoginService { get; set; } = null!;

        /// <summary>
        /// Null until a code is received; the null check in the render chooses between the button
        /// and the code.
        /// </summary>
        private string _loginCode = null!;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<TopDrawerLayout>(0);
            __builder.AddAttribute(1, "Header", (Microsoft.AspNetCore.Components.RenderFragment)((RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<SettingsPageHeader>(2);
                __builder2.AddAttribute(3, "Header", "Log in on another device");
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((RenderTreeBuilder __builder2) => {
                __builder2.OpenElement(5, "div");
                __builder2.AddAttribute(6, "class", "h-full grid place-items-center");
                __builder2.OpenElement(7, "div");
                __builder2.AddAttribute(8, "class", "flex flex-col items-center p-3");
                if (_loginCode != null)
                {
                    __builder2.OpenElement(9, "div");
                    __builder2.AddAttribute(10, "class", "text-lg text-center tracking-wider");
                    __builder2.AddContent(11, _loginCode);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(12, "\n                    ");
                    __builder2.AddMarkupContent(13, "<div class=\"text-sm text-gray-300 text-center\">Use this code to log in on another device in the next 5 minutes</div>");
                }
                else
                {
                    // Touch and click are both wired; PreventOnMobile wraps the click handler so
                    // that, going by its name, a tap does not request the code twice.
                    __builder2.OpenElement(14, "button");
                    __builder2.AddAttribute(15, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<TouchEventArgs>(this, (Func<Task>)(() => ReceiveLoginCode())));
                    __builder2.AddAttribute(16, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, Utils.PreventOnMobile(() => ReceiveLoginCode())));
                    __builder2.AddAttribute(17, "class", "m-3 underline");
                    __builder2.AddContent(18, "Receive login code");
                    __builder2.CloseElement();
                }

                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }

        /// <summary>
        /// The awaited handler lets Blazor re-render once the code arrives. The code is cleared after
        /// the five minutes shown in the text, which brings the button back. Nothing here catches a
        /// failure.
        /// </summary>
        private async Task ReceiveLoginCode()
        {
            _loginCode = await ExternalLoginService.GetLoginCodeAsync();
            _ = Task.Delay(TimeSpan.FromMinutes(5)).ContinueWith(_ => InvokeAsync(() => { _loginCode = null!; StateHasChanged(); }));
        }
    }
}
