/*
 * Shows a scrollable list of state names inside an overlay. Clicking a name stores it in
 * _selectedState, and the next render shows that name beside a "Request number" button. The button
 * looks up the state's code and sends a RequestNumberCommand through the mediator. It hides the
 * overlay once the send completes, or hides it and shows an error message if the send throws.
 */
using Fenrilin.Commands;
using Fenrilin.Framework.Events;
using Fenrilin.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Components;

public class AssignNewNumberDialog : ComponentBase
{
    [Inject] private DialogService _overlayService { get; set; }
    [Inject] private Mediator _mediator { get; set; }
    [Inject] private FenrilinApp _app { get; set; }
    
    private string _selectedState;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bg-gray-700 w-full h-full flex flex-col rounded");
        // Stops clicks inside the dialog from bubbling out to the surrounding elements.
        builder.AddEventStopPropagationAttribute(2, "onclick", true);
        builder.AddMarkupContent(3, "<div class=\"px-4 py-2 text-center text-gray-300\">Select your preferred state</div>\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "overflow-auto pl-3 flex flex-col gap-2");
        // Only the key, the full state name, is displayed. RequestNumber looks the name up again
        // to get the value that goes into the command.
        foreach (var (fullStateName, _) in Geo.UsStates)
        {
            // Each loop pass reuses the same sequence numbers because every row has the same
            // element shape.
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCode(fullStateName)));
            builder.AddAttribute(8, "class", "");
            builder.AddContent(9, fullStateName);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "flex gap-2 items-center bg-gray-800 px-4 py-4");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "text-gray-400 text-center grow");
        builder.AddContent(15, _selectedState);
        builder.CloseElement();
        // The button is not rendered until a state has been picked.
        if (_selectedState != null)
        {
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestNumber));
            builder.AddAttribute(18, "class", "w-16 bg-green-700 text-xs mx-4 py-2 px-2 rounded grow");
            builder.AddContent(19, "Request number");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void SelectCode(string stateName)
    {
        _selectedState = stateName;
    }

    private async Task RequestNumber()
    {
        try
        {
            // If nothing is selected or the name is no longer a key, the command is sent with null
            // in place of a state code.
            if (_selectedState == null || !Geo.UsStates.TryGetValue(_selectedState, out var stateCode))
            {
                await _mediator.SendAndWait(new RequestNumberCommand(null, null));
            }
            else
            {
                await _mediator.SendAndWait(new RequestNumberCommand(null, stateCode));
            }
            // The overlay is hidden only after SendAndWait has finished.
            _overlayService.HideOverlay();
        }
        catch (Exception)
        {
            _overlayService.HideOverlay();
            _overlayService.ShowError("Fenrilin servers unavailable. Please try again later.");
        }
    }
}
