/*
 * Renders the area-code entry screen: a logo, a text input, a Continue button and two notices.
 * Each keystroke stores the typed text in AreaCode and runs ValidateAreaCode, and the result only
 * changes the input's colour on the next render. Continue hands whatever AreaCode holds at that
 * moment to OnContinue, and the validation result is not checked on that path.
 */
using Fenrilin.Framework.UI;
using Fenrilin.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text.RegularExpressions;

namespace Fenrilin.UI.Components;

public class AreaCodeSelection : ComponentBase
{
    /// <summary>
    /// Starts true so the input is not shown red before anything is typed. Only ValidateAreaCode
    /// changes it.
    /// </summary>
    private bool _validationSuccess = true;

    [Parameter] 
    public string AreaCode { get; set; }

    [Parameter] 
    public Func<string, Task> OnContinue { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h-full flex text-[0.85rem] flex-col space-y-6 items-center p-5");
        builder.AddMarkupContent(2, "<img src=\"_content/Fenrilin/images/logo.png\" class=\"w-2/3 py-8\">\n");
        builder.AddMarkupContent(3, "<div class=\"text-center\">\n        To specify a specific area code, enter it below. To have an area code randomly selected for you, leave it empty.\n    </div>\n");

        builder.OpenElement(4, "input");
        // oninput runs on every keystroke and takes the typed value, so validation sees it at once.
        builder.AddAttribute(5, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { AreaCode = (string)e.Value!; ValidateAreaCode(); }));
        // When valid, the prefix is empty and the class list begins with a space. After a failed
        // check, "bg-red-400" is prepended.
        builder.AddAttribute(6, "class", (_validationSuccess ? "" : "bg-red-400") + " w-[74%] placeholder:text-xs px-4 py-2 rounded-lg font-medium text-gray-600 border border-gray-600");
        builder.AddAttribute(7, "type", "text");
        builder.AddAttribute(8, "placeholder", "Enter your desired area code");
        builder.AddAttribute(9, "value", BindConverter.FormatValue(AreaCode));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => AreaCode = value, AreaCode));
        // Tells the renderer that the onchange binder updates "value", so the browser's live text
        // is kept in step with AreaCode.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnContinue(AreaCode)));
        builder.AddAttribute(14, "class", "w-[74%] text-sm py-2 text-center bg-gradient-to-br from-orange-light to-orange-dark rounded-lg shadow-lg");
        builder.AddMarkupContent(15, "\n        Continue\n    ");
        builder.CloseElement();

        builder.AddMarkupContent(17, "<div class=\"text-center\">\n        Fenrilin is exclusively for person to person messaging. Commercial use is not permitted.\n    </div>");
        builder.CloseElement();
    }

    /// <summary>
    /// Empty or whitespace counts as valid because a blank entry means a random pick. Otherwise the
    /// text must be exactly three digits: "212" passes, while "21", "2125" and "21a" fail.
    /// </summary>
    private void ValidateAreaCode()
    {
        if (string.IsNullOrWhiteSpace(AreaCode) || Regex.IsMatch(AreaCode, @"^\d{3}$"))
        {
            _validationSuccess = true;
        }
        else
        {
            _validationSuccess = false;
        }
    }
}
